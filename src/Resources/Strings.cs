/*
 * Gives every user-facing text of the program as a static string property that looks up a resource
 * entry whose key equals the property's own name. All properties go through the private Get
 * helper. Get asks one lazily created ResourceManager for the key, using the culture held in
 * Culture, or the calling thread's UI culture when Culture is null. Nothing is cached at this
 * level: every property read does a fresh lookup, so setting Culture changes what later reads
 * return. The section comments only group keys; the lookup rule is the same for all of them.
 */
namespace SPING.Core.Resources;

using System.Globalization;
using System.Resources;

/// <summary>
/// アプリケーション文言リソース。
/// Strings リソースからカルチャに応じた文言をロードする。
/// </summary>
public class Strings
{
    /// <summary>
    /// Built on the first read of ResourceManager and then kept for the life of the process.
    /// Because it is static, one instance serves every caller, and its per-culture resource sets
    /// are loaded once and reused by later lookups.
    /// </summary>
    private static ResourceManager? resourceMan;
    /// <summary>
    /// Null until Culture is assigned. Get passes it straight to GetString, where null means the
    /// current UI culture of whichever thread is reading. Because the field is static and
    /// unsynchronized, a value set on one thread governs lookups on all threads.
    /// </summary>
    private static CultureInfo? resourceCulture;

    /// <summary>
    /// Only static members exist, so an instance carries no state; the internal modifier keeps code
    /// outside this assembly from creating one.
    /// </summary>
    internal Strings()
    {
    }

    /// <summary>
    /// Public so callers can fetch entries by key directly, including keys with no wrapper property
    /// here; such lookups share the same cached resource sets as the properties.
    /// </summary>
    public static ResourceManager ResourceManager
    {
        get
        {
            // No lock is taken, so two threads making the first read at the same moment may each
            // construct an instance; the field then holds whichever assignment came last, and
            // every later read returns that one.
            if (resourceMan == null)
            {
                // The base name must equal the manifest name of the embedded resources: the
                // namespace plus the file name, without culture or extension. Construction does
                // not check it, so a mismatch shows up only at the first lookup, as a
                // MissingManifestResourceException when no neutral resources are found. Satellite
                // assemblies for other cultures are located relative to the assembly passed here.
                resourceMan = new ResourceManager("SPING.Core.Resources.Strings", typeof(Strings).Assembly);
            }

            return resourceMan;
        }
    }

    /// <summary>
    /// Assigning a culture affects every property read after the assignment. Texts already copied
    /// into labels, menus or messages stay in the old language until they are read again. Setting
    /// null returns lookups to the reading thread's UI culture.
    /// </summary>
    public static CultureInfo? Culture
    {
        get => resourceCulture;
        // Any CultureInfo is accepted without checks; a culture with no matching satellite
        // resources simply yields the neutral texts through the fallback chain.
        set => resourceCulture = value;
    }

    /// <summary>
    /// GetString walks the fallback chain and returns the first entry found: with Culture set to
    /// ja-JP it tries ja-JP resources, then ja, then the neutral resources in the main assembly.
    /// Keys are matched case-sensitively, since IgnoreCase is left false. A key absent from the
    /// whole chain comes back as null; the ! only silences nullable analysis and does not change
    /// the value.
    /// </summary>
    private static string Get(string key) => ResourceManager.GetString(key, resourceCulture)!;

    // ---------- CLI ----------
    public static string Cli_Help_Title => Get("Cli_Help_Title");

    /// <summary>
    /// Every wrapper is an expression-bodied getter, so each read performs a lookup. After the
    /// first load for a culture this is a lookup in the cached resource set, not a file read.
    /// </summary>
    public static string Cli_Help_Usage => Get("Cli_Help_Usage");

    public static string Cli_Help_OptionsHeader => Get("Cli_Help_OptionsHeader");

    /// <summary>
    /// The key is a plain string literal kept equal to the property name. The compiler does not
    /// check it against the resources, so renaming a property without renaming the literal, or
    /// mistyping the literal, shows up only at run time as an absent text.
    /// </summary>
    public static string Cli_Help_Opt_Config => Get("Cli_Help_Opt_Config");

    public static string Cli_Help_Opt_LogLevel => Get("Cli_Help_Opt_LogLevel");

    /// <summary>
    /// An option and its note, or two description lines, are independent keys. How they are joined,
    /// and in what order, is up to whoever reads these properties.
    /// </summary>
    public static string Cli_Help_Opt_LogLevel_Note => Get("Cli_Help_Opt_LogLevel_Note");

    public static string Cli_Help_Opt_Diagnose => Get("Cli_Help_Opt_Diagnose");

    public static string Cli_Help_Opt_Mute => Get("Cli_Help_Opt_Mute");

    public static string Cli_Help_Opt_Help => Get("Cli_Help_Opt_Help");

    public static string Cli_Help_Opt_Version => Get("Cli_Help_Opt_Version");

    public static string Cli_Help_RuntimeHeader => Get("Cli_Help_RuntimeHeader");

    public static string Cli_Help_RuntimeDesc => Get("Cli_Help_RuntimeDesc");

    public static string Cli_Help_RuntimeDesc2 => Get("Cli_Help_RuntimeDesc2");

    // ---------- 設定エディタ ----------
    public static string Editor_Title => Get("Editor_Title");

    /// <summary>
    /// Names that repeat across sections, such as the Id and Name column titles under Editor, Diag
    /// and App, are distinct keys. A translator can word each screen differently, and changing one
    /// entry never changes the others.
    /// </summary>
    public static string Editor_AppName => Get("Editor_AppName");

    public static string Editor_Menu_File => Get("Editor_Menu_File");

    public static string Editor_Menu_File_Open => Get("Editor_Menu_File_Open");

    public static string Editor_Menu_File_Save => Get("Editor_Menu_File_Save");

    public static string Editor_Menu_File_SaveAs => Get("Editor_Menu_File_SaveAs");

    public static string Editor_Menu_File_Exit => Get("Editor_Menu_File_Exit");

    public static string Editor_Menu_Edit => Get("Editor_Menu_Edit");

    public static string Editor_Menu_Edit_Add => Get("Editor_Menu_Edit_Add");

    public static string Editor_Menu_Edit_Delete => Get("Editor_Menu_Edit_Delete");

    public static string Editor_Menu_Edit_Duplicate => Get("Editor_Menu_Edit_Duplicate");

    public static string Editor_Menu_Tools => Get("Editor_Menu_Tools");

    public static string Editor_Menu_Tools_Reload => Get("Editor_Menu_Tools_Reload");

    public static string Editor_Menu_Tools_TestPing => Get("Editor_Menu_Tools_TestPing");

    public static string Editor_Menu_Help => Get("Editor_Menu_Help");

    public static string Editor_Menu_Help_About => Get("Editor_Menu_Help_About");

    public static string Editor_Tab_Targets => Get("Editor_Tab_Targets");

    public static string Editor_Tab_Global => Get("Editor_Tab_Global");

    public static string Editor_Col_Id => Get("Editor_Col_Id");

    public static string Editor_Col_Name => Get("Editor_Col_Name");

    public static string Editor_Col_Host => Get("Editor_Col_Host");

    public static string Editor_Col_Enabled => Get("Editor_Col_Enabled");

    public static string Editor_Col_IntervalMs => Get("Editor_Col_IntervalMs");

    public static string Editor_Col_TimeoutMs => Get("Editor_Col_TimeoutMs");

    public static string Editor_Col_SuccessN => Get("Editor_Col_SuccessN");

    public static string Editor_Col_FailureM => Get("Editor_Col_FailureM");

    public static string Editor_Col_TemplateDown => Get("Editor_Col_TemplateDown");

    public static string Editor_Col_TemplateUp => Get("Editor_Col_TemplateUp");

    public static string Editor_Btn_AddTarget => Get("Editor_Btn_AddTarget");

    public static string Editor_Btn_DeleteTarget => Get("Editor_Btn_DeleteTarget");

    public static string Editor_Btn_TestPing => Get("Editor_Btn_TestPing");

    public static string Editor_Btn_Save => Get("Editor_Btn_Save");

    public static string Editor_Global_DefaultInterval => Get("Editor_Global_DefaultInterval");

    public static string Editor_Global_DefaultTimeout => Get("Editor_Global_DefaultTimeout");

    public static string Editor_Global_DefaultSuccessN => Get("Editor_Global_DefaultSuccessN");

    public static string Editor_Global_DefaultFailureM => Get("Editor_Global_DefaultFailureM");

    public static string Editor_Global_SpeakInitial => Get("Editor_Global_SpeakInitial");

    public static string Editor_Global_Voice => Get("Editor_Global_Voice");

    public static string Editor_Global_SpeechRate => Get("Editor_Global_SpeechRate");

    public static string Editor_Global_SpeechVolume => Get("Editor_Global_SpeechVolume");

    public static string Editor_Global_Muted => Get("Editor_Global_Muted");

    public static string Editor_Global_LogLevel => Get("Editor_Global_LogLevel");

    public static string Editor_Global_Language => Get("Editor_Global_Language");

    /// <summary>
    /// The language names themselves are looked up in the current culture. With Culture set to ja,
    /// the entry for English is whatever the Japanese resources hold for this key, not necessarily
    /// the word English.
    /// </summary>
    public static string Editor_Language_Auto => Get("Editor_Language_Auto");

    public static string Editor_Language_English => Get("Editor_Language_English");

    public static string Editor_Language_Japanese => Get("Editor_Language_Japanese");

    public static string Editor_Language_RestartNote => Get("Editor_Language_RestartNote");

    public static string Editor_Voice_None => Get("Editor_Voice_None");

    /// <summary>
    /// No formatting happens here; the raw resource text is returned and any placeholders are
    /// filled by the caller. The placeholders in every culture's text must agree with the caller's
    /// arguments: with string.Format, an index beyond the arguments throws FormatException and
    /// surplus arguments go unused.
    /// </summary>
    public static string Editor_Status_PathFmt => Get("Editor_Status_PathFmt");

    public static string Editor_Status_DirtyFmt => Get("Editor_Status_DirtyFmt");

    public static string Editor_Status_LastSavedFmt => Get("Editor_Status_LastSavedFmt");

    /// <summary>
    /// These return display text, not truth values. Comparing a shown text with them to recover a
    /// state would stop matching once the culture changes.
    /// </summary>
    public static string Editor_Status_Yes => Get("Editor_Status_Yes");

    public static string Editor_Status_No => Get("Editor_Status_No");

    public static string Editor_Status_NoSave => Get("Editor_Status_NoSave");

    public static string Editor_Dialog_UnsavedConfirm => Get("Editor_Dialog_UnsavedConfirm");

    public static string Editor_Dialog_ReloadConfirm => Get("Editor_Dialog_ReloadConfirm");

    public static string Editor_Dialog_SaveFailureFmt => Get("Editor_Dialog_SaveFailureFmt");

    public static string Editor_Dialog_ValidationErrorFmt => Get("Editor_Dialog_ValidationErrorFmt");

    public static string Editor_Dialog_OpenFailureFmt => Get("Editor_Dialog_OpenFailureFmt");

    public static string Editor_Dialog_LoadFailureFmt => Get("Editor_Dialog_LoadFailureFmt");

    public static string Editor_Dialog_ReloadFailureFmt => Get("Editor_Dialog_ReloadFailureFmt");

    public static string Editor_Dialog_SelectTargetRow => Get("Editor_Dialog_SelectTargetRow");

    public static string Editor_PingTest_Title => Get("Editor_PingTest_Title");

    public static string Editor_PingTest_TargetFmt => Get("Editor_PingTest_TargetFmt");

    public static string Editor_PingTest_StatusIdle => Get("Editor_PingTest_StatusIdle");

    public static string Editor_PingTest_StatusRunning => Get("Editor_PingTest_StatusRunning");

    public static string Editor_PingTest_StatusOkFmt => Get("Editor_PingTest_StatusOkFmt");

    public static string Editor_PingTest_StatusFailFmt => Get("Editor_PingTest_StatusFailFmt");

    public static string Editor_PingTest_StatusErrorFmt => Get("Editor_PingTest_StatusErrorFmt");

    public static string Editor_PingTest_StatusUnknown => Get("Editor_PingTest_StatusUnknown");

    public static string Editor_PingTest_Execute => Get("Editor_PingTest_Execute");

    public static string Editor_PingTest_Close => Get("Editor_PingTest_Close");

    public static string Editor_About_Title => Get("Editor_About_Title");

    public static string Editor_About_Format => Get("Editor_About_Format");

    public static string Editor_FileFilter_Config => Get("Editor_FileFilter_Config");

    // ---------- 診断コンソール ----------
    public static string Diag_Title => Get("Diag_Title");

    /// <summary>
    /// The diagnostic console has its own key set, separate from the editor and the main window,
    /// even where the wording may coincide.
    /// </summary>
    public static string Diag_AppName => Get("Diag_AppName");

    public static string Diag_Menu_File => Get("Diag_Menu_File");

    public static string Diag_Menu_File_Exit => Get("Diag_Menu_File_Exit");

    public static string Diag_Menu_View => Get("Diag_Menu_View");

    /// <summary>
    /// Each label of an on/off pair is a separate key, and each property returns only its own text.
    /// A control that switches between the two has to read the other property at each switch.
    /// </summary>
    public static string Diag_Menu_View_Pause => Get("Diag_Menu_View_Pause");

    public static string Diag_Menu_View_Resume => Get("Diag_Menu_View_Resume");

    public static string Diag_Menu_Help => Get("Diag_Menu_Help");

    public static string Diag_Menu_Help_About => Get("Diag_Menu_Help_About");

    public static string Diag_About_Format => Get("Diag_About_Format");

    public static string Diag_About_Title => Get("Diag_About_Title");

    public static string Diag_Tab_Status => Get("Diag_Tab_Status");

    public static string Diag_Tab_LiveLog => Get("Diag_Tab_LiveLog");

    public static string Diag_HostStatus_Connected => Get("Diag_HostStatus_Connected");

    public static string Diag_HostStatus_Disconnected => Get("Diag_HostStatus_Disconnected");

    public static string Diag_Col_Id => Get("Diag_Col_Id");

    public static string Diag_Col_Name => Get("Diag_Col_Name");

    public static string Diag_Col_State => Get("Diag_Col_State");

    public static string Diag_Col_Rtt => Get("Diag_Col_Rtt");

    public static string Diag_Col_LastResultAt => Get("Diag_Col_LastResultAt");

    public static string Diag_Col_SuccessN => Get("Diag_Col_SuccessN");

    public static string Diag_Col_FailureM => Get("Diag_Col_FailureM");

    /// <summary>
    /// These give only the words for each state; nothing in this class relates them to a state
    /// value. Adding a state therefore needs a new key and property in addition to whatever picks
    /// the text.
    /// </summary>
    public static string Diag_State_Up => Get("Diag_State_Up");

    public static string Diag_State_Down => Get("Diag_State_Down");

    public static string Diag_State_Unknown => Get("Diag_State_Unknown");

    public static string Diag_LogCol_Time => Get("Diag_LogCol_Time");

    public static string Diag_LogCol_Level => Get("Diag_LogCol_Level");

    public static string Diag_LogCol_Service => Get("Diag_LogCol_Service");

    public static string Diag_LogCol_Event => Get("Diag_LogCol_Event");

    public static string Diag_LogCol_Correlation => Get("Diag_LogCol_Correlation");

    public static string Diag_LogCol_Message => Get("Diag_LogCol_Message");

    public static string Diag_Filter_Level => Get("Diag_Filter_Level");

    public static string Diag_Filter_Event => Get("Diag_Filter_Event");

    public static string Diag_Filter_Service => Get("Diag_Filter_Service");

    public static string Diag_Filter_Target => Get("Diag_Filter_Target");

    public static string Diag_Filter_Correlation => Get("Diag_Filter_Correlation");

    public static string Diag_Filter_All => Get("Diag_Filter_All");

    public static string Diag_Btn_Pause => Get("Diag_Btn_Pause");

    public static string Diag_Btn_Resume => Get("Diag_Btn_Resume");

    public static string Diag_LogLevel_Label => Get("Diag_LogLevel_Label");

    public static string Diag_Ttl_Label => Get("Diag_Ttl_Label");

    public static string Diag_LogLevel_Apply => Get("Diag_LogLevel_Apply");

    public static string Diag_Mute_Label => Get("Diag_Mute_Label");

    public static string Diag_Mute_On => Get("Diag_Mute_On");

    public static string Diag_Mute_Off => Get("Diag_Mute_Off");

    public static string Diag_Status_LastUpdateFmt => Get("Diag_Status_LastUpdateFmt");

    public static string Diag_Status_NoUpdate => Get("Diag_Status_NoUpdate");

    public static string Diag_Dialog_CommandBusy => Get("Diag_Dialog_CommandBusy");

    public static string Diag_Dialog_CommandSent => Get("Diag_Dialog_CommandSent");

    public static string Diag_Dialog_LogLevel_TtlRequired => Get("Diag_Dialog_LogLevel_TtlRequired");

    public static string Diag_Dialog_CommandIoErrorFmt => Get("Diag_Dialog_CommandIoErrorFmt");

    // ---------- 設定ファイル読み込みメッセージ ----------
    public static string Msg_ConfigNotFoundFmt => Get("Msg_ConfigNotFoundFmt");

    /// <summary>
    /// Messages about loading the configuration file use the same lookup as the screen texts, so
    /// they follow Culture too, even when they are produced before any window exists.
    /// </summary>
    public static string Msg_UseSampleConfig => Get("Msg_UseSampleConfig");

    public static string Msg_ConfigJsonParseErrorFmt => Get("Msg_ConfigJsonParseErrorFmt");

    public static string Msg_ConfigValidationFailedFmt => Get("Msg_ConfigValidationFailedFmt");

    // ---------- メインウィンドウ ----------
    public static string App_Name => Get("App_Name");

    /// <summary>
    /// Main window texts start here. The same lazy ResourceManager and Culture apply, and the
    /// section layout has no effect on lookups.
    /// </summary>
    public static string App_Title => Get("App_Title");

    public static string App_Btn_AddTarget => Get("App_Btn_AddTarget");

    public static string App_Btn_AddTarget_First => Get("App_Btn_AddTarget_First");

    public static string App_Btn_Settings => Get("App_Btn_Settings");

    public static string App_Btn_Save => Get("App_Btn_Save");

    public static string App_Btn_Cancel => Get("App_Btn_Cancel");

    public static string App_Btn_Pause => Get("App_Btn_Pause");

    public static string App_Btn_Resume => Get("App_Btn_Resume");

    public static string App_Btn_Clear => Get("App_Btn_Clear");

    public static string App_Btn_TestRun => Get("App_Btn_TestRun");

    public static string App_Btn_MuteOn => Get("App_Btn_MuteOn");

    public static string App_Btn_MuteOff => Get("App_Btn_MuteOff");

    public static string App_Section_Targets => Get("App_Section_Targets");

    public static string App_Search_Label => Get("App_Search_Label");

    public static string App_Empty_Title => Get("App_Empty_Title");

    public static string App_Empty_Desc => Get("App_Empty_Desc");

    public static string App_Empty_StepTitle => Get("App_Empty_StepTitle");

    /// <summary>
    /// The empty-state steps are three fixed keys. Nothing here enumerates keys by number, so a
    /// fourth step requires both a resource entry in each culture and a new property.
    /// </summary>
    public static string App_Empty_Step1 => Get("App_Empty_Step1");

    public static string App_Empty_Step2 => Get("App_Empty_Step2");

    public static string App_Empty_Step3 => Get("App_Empty_Step3");

    public static string App_LogToggle_Expanded => Get("App_LogToggle_Expanded");

    public static string App_LogToggle_Collapsed => Get("App_LogToggle_Collapsed");

    public static string App_LogCountFmt => Get("App_LogCountFmt");

    public static string App_Status_Running => Get("App_Status_Running");

    public static string App_Status_Stopped => Get("App_Status_Stopped");

    public static string App_Status_VoiceOn => Get("App_Status_VoiceOn");

    public static string App_Status_VoiceOff => Get("App_Status_VoiceOff");

    public static string App_Status_TargetsSummaryFmt => Get("App_Status_TargetsSummaryFmt");

    public static string App_Status_ConfigPathFmt => Get("App_Status_ConfigPathFmt");

    public static string App_Col_State => Get("App_Col_State");

    public static string App_Col_Name => Get("App_Col_Name");

    public static string App_Col_Id => Get("App_Col_Id");

    public static string App_Col_Host => Get("App_Col_Host");

    public static string App_Col_Rtt => Get("App_Col_Rtt");

    public static string App_Col_LastPing => Get("App_Col_LastPing");

    public static string App_Col_SuccessN => Get("App_Col_SuccessN");

    public static string App_Col_FailureM => Get("App_Col_FailureM");

    public static string App_LogCol_Time => Get("App_LogCol_Time");

    public static string App_LogCol_Level => Get("App_LogCol_Level");

    public static string App_LogCol_Service => Get("App_LogCol_Service");

    public static string App_LogCol_Event => Get("App_LogCol_Event");

    public static string App_LogCol_Message => Get("App_LogCol_Message");

    public static string App_Ctx_TestPing => Get("App_Ctx_TestPing");

    public static string App_Ctx_Edit => Get("App_Ctx_Edit");

    public static string App_Ctx_Duplicate => Get("App_Ctx_Duplicate");

    public static string App_Ctx_ToggleEnabled => Get("App_Ctx_ToggleEnabled");

    public static string App_Ctx_FilterByTarget => Get("App_Ctx_FilterByTarget");

    public static string App_Ctx_Delete => Get("App_Ctx_Delete");

    public static string App_Ctx_CopyMessage => Get("App_Ctx_CopyMessage");

    public static string App_Ctx_FilterByEvent => Get("App_Ctx_FilterByEvent");

    public static string App_Tooltip_About => Get("App_Tooltip_About");

    public static string App_Tooltip_Help_Targets => Get("App_Tooltip_Help_Targets");

    public static string App_Tooltip_Help_Generic => Get("App_Tooltip_Help_Generic");

    public static string App_Help_Targets_Title => Get("App_Help_Targets_Title");

    public static string App_Help_Targets_Body => Get("App_Help_Targets_Body");

    public static string App_Help_About_Title => Get("App_Help_About_Title");

    public static string App_Help_About_BodyFmt => Get("App_Help_About_BodyFmt");

    public static string App_LogDetail_Title => Get("App_LogDetail_Title");

    public static string App_Tray_Open => Get("App_Tray_Open");

    public static string App_Tray_ToggleMuteToOff => Get("App_Tray_ToggleMuteToOff");

    public static string App_Tray_ToggleMuteToOn => Get("App_Tray_ToggleMuteToOn");

    public static string App_Tray_Exit => Get("App_Tray_Exit");

    public static string App_Tray_Starting => Get("App_Tray_Starting");

    public static string App_Tray_TooltipFmt => Get("App_Tray_TooltipFmt");

    public static string App_Dialog_AlreadyRunning => Get("App_Dialog_AlreadyRunning");

    public static string App_Dialog_ConfigInvalidFmt => Get("App_Dialog_ConfigInvalidFmt");

    public static string App_Dialog_MonitorStartFailureFmt => Get("App_Dialog_MonitorStartFailureFmt");

    public static string App_Dialog_FatalFmt => Get("App_Dialog_FatalFmt");

    public static string App_Settings_Title => Get("App_Settings_Title");

    public static string App_Settings_Nav_Ping => Get("App_Settings_Nav_Ping");

    public static string App_Settings_Nav_Speech => Get("App_Settings_Nav_Speech");

    public static string App_Settings_Nav_Startup => Get("App_Settings_Nav_Startup");

    public static string App_Settings_Nav_Logging => Get("App_Settings_Nav_Logging");

    public static string App_Settings_Nav_Language => Get("App_Settings_Nav_Language");

    public static string App_Settings_Nav_About => Get("App_Settings_Nav_About");

    public static string App_Settings_Ping_DefaultInterval => Get("App_Settings_Ping_DefaultInterval");

    public static string App_Settings_Ping_DefaultTimeout => Get("App_Settings_Ping_DefaultTimeout");

    public static string App_Settings_Ping_DefaultSuccessN => Get("App_Settings_Ping_DefaultSuccessN");

    public static string App_Settings_Ping_DefaultFailureM => Get("App_Settings_Ping_DefaultFailureM");

    public static string App_Settings_Voice => Get("App_Settings_Voice");

    public static string App_Settings_Voice_Rate => Get("App_Settings_Voice_Rate");

    public static string App_Settings_Voice_Volume => Get("App_Settings_Voice_Volume");

    public static string App_Settings_Startup_Muted => Get("App_Settings_Startup_Muted");

    public static string App_Settings_Startup_SpeakInitial => Get("App_Settings_Startup_SpeakInitial");

    public static string App_Settings_Logging_Level => Get("App_Settings_Logging_Level");

    public static string App_Settings_Logging_Rotation => Get("App_Settings_Logging_Rotation");

    public static string App_Settings_Logging_Mode => Get("App_Settings_Logging_Mode");

    public static string App_Settings_Logging_MaxSize => Get("App_Settings_Logging_MaxSize");

    public static string App_Settings_Logging_Retention => Get("App_Settings_Logging_Retention");

    public static string App_Settings_Logging_MaxFiles => Get("App_Settings_Logging_MaxFiles");

    public static string App_Settings_Logging_Note => Get("App_Settings_Logging_Note");

    /// <summary>
    /// These repeat the editor's language choices under different keys. Keeping both screens
    /// consistent means editing both entries in every culture.
    /// </summary>
    public static string App_Settings_Lang_Auto => Get("App_Settings_Lang_Auto");

    public static string App_Settings_Lang_En => Get("App_Settings_Lang_En");

    public static string App_Settings_Lang_Ja => Get("App_Settings_Lang_Ja");

    public static string App_Settings_Lang_Note => Get("App_Settings_Lang_Note");

    public static string App_Settings_About_VersionFmt => Get("App_Settings_About_VersionFmt");

    public static string App_Settings_About_Description => Get("App_Settings_About_Description");

    public static string App_Settings_About_ConfigPathLabel => Get("App_Settings_About_ConfigPathLabel");

    public static string App_TargetDialog_Title_New => Get("App_TargetDialog_Title_New");

    public static string App_TargetDialog_Title_Edit => Get("App_TargetDialog_Title_Edit");

    public static string App_TargetDialog_Name => Get("App_TargetDialog_Name");

    public static string App_TargetDialog_Id => Get("App_TargetDialog_Id");

    public static string App_TargetDialog_Host => Get("App_TargetDialog_Host");

    public static string App_TargetDialog_EnabledChk => Get("App_TargetDialog_EnabledChk");

    public static string App_TargetDialog_PingSection => Get("App_TargetDialog_PingSection");

    public static string App_TargetDialog_Interval => Get("App_TargetDialog_Interval");

    public static string App_TargetDialog_Timeout => Get("App_TargetDialog_Timeout");

    public static string App_TargetDialog_SuccessN => Get("App_TargetDialog_SuccessN");

    public static string App_TargetDialog_FailureM => Get("App_TargetDialog_FailureM");

    public static string App_TargetDialog_TemplateSection => Get("App_TargetDialog_TemplateSection");

    public static string App_TargetDialog_TemplateDown => Get("App_TargetDialog_TemplateDown");

    public static string App_TargetDialog_TemplateUp => Get("App_TargetDialog_TemplateUp");

    public static string App_TargetDialog_Variables => Get("App_TargetDialog_Variables");

    public static string App_TargetDialog_TestSection => Get("App_TargetDialog_TestSection");

    public static string App_Validation_IdRequired => Get("App_Validation_IdRequired");

    public static string App_Validation_NameRequired => Get("App_Validation_NameRequired");

    public static string App_Validation_HostRequired => Get("App_Validation_HostRequired");

    public static string App_Validation_HostEnter => Get("App_Validation_HostEnter");

    public static string App_Validation_Pinging => Get("App_Validation_Pinging");

    public static string App_TestPing_OkFmt => Get("App_TestPing_OkFmt");

    public static string App_TestPing_OkNoRtt => Get("App_TestPing_OkNoRtt");

    public static string App_TestPing_FailFmt => Get("App_TestPing_FailFmt");

    public static string App_TestPing_Unknown => Get("App_TestPing_Unknown");

    public static string App_TestPing_ErrorFmt => Get("App_TestPing_ErrorFmt");

    public static string App_TestPing_Title => Get("App_TestPing_Title");

    public static string App_TestPing_DialogErrorFmt => Get("App_TestPing_DialogErrorFmt");

    public static string App_DefaultTargetName => Get("App_DefaultTargetName");

    public static string App_DeleteConfirmFmt => Get("App_DeleteConfirmFmt");

    /// <summary>
    /// Validation texts hold only wording, and no check is made in this class. A limit quoted in a
    /// message and the limit actually enforced can drift apart unless both are changed together.
    /// </summary>
    public static string App_Validation_MaxSizeMin => Get("App_Validation_MaxSizeMin");

    public static string App_Validation_MaxFilesNonNeg => Get("App_Validation_MaxFilesNonNeg");

    public static string App_Dialog_SettingsValidationFmt => Get("App_Dialog_SettingsValidationFmt");

    public static string App_Dialog_SaveErrorFmt => Get("App_Dialog_SaveErrorFmt");

    public static string App_Voice_Default => Get("App_Voice_Default");

    public static string App_Help_Voice_Title => Get("App_Help_Voice_Title");

    public static string App_Help_Voice_Body => Get("App_Help_Voice_Body");

    // ---------- 診断情報エクスポート ----------
    public static string App_Btn_Diagnostic => Get("App_Btn_Diagnostic");
    /// <summary>
    /// Entries from here on are packed without blank lines. Spacing has no effect, and each entry
    /// is still a separate key looked up on every read.
    /// </summary>
    public static string App_Settings_Nav_Diagnostic => Get("App_Settings_Nav_Diagnostic");
    public static string App_Diag_ExportButton => Get("App_Diag_ExportButton");
    public static string App_Diag_Description => Get("App_Diag_Description");
    public static string App_Diag_SaveDialogTitle => Get("App_Diag_SaveDialogTitle");
    public static string App_Diag_Collecting => Get("App_Diag_Collecting");
    public static string App_Diag_DoneFmt => Get("App_Diag_DoneFmt");
    public static string App_Diag_FailFmt => Get("App_Diag_FailFmt");

    // スタートアップ設定UI
    public static string App_Settings_Startup_AutoStart => Get("App_Settings_Startup_AutoStart");

    // Protocol Selection
    public static string App_TargetDialog_Protocol => Get("App_TargetDialog_Protocol");
    /// <summary>
    /// Protocol names are looked up like any other text, so a display name can differ by culture.
    /// It should not be used as the stored protocol value.
    /// </summary>
    public static string App_TargetDialog_Port => Get("App_TargetDialog_Port");
    public static string App_TargetDialog_Url => Get("App_TargetDialog_Url");
    public static string App_TargetDialog_ExpectedStatus => Get("App_TargetDialog_ExpectedStatus");
    public static string App_Protocol_Icmp => Get("App_Protocol_Icmp");
    public static string App_Protocol_Tcp => Get("App_Protocol_Tcp");
    public static string App_Protocol_Http => Get("App_Protocol_Http");
    public static string App_Validation_PortRange => Get("App_Validation_PortRange");
    public static string App_Validation_UrlRequired => Get("App_Validation_UrlRequired");
    public static string App_Validation_UrlInvalid => Get("App_Validation_UrlInvalid");
    public static string App_Help_Protocol_Title => Get("App_Help_Protocol_Title");
    public static string App_Help_Protocol_Body => Get("App_Help_Protocol_Body");
    public static string App_Help_Port_Title => Get("App_Help_Port_Title");
    public static string App_Help_Port_Body => Get("App_Help_Port_Body");
    public static string App_Help_Url_Title => Get("App_Help_Url_Title");
    public static string App_Help_Url_Body => Get("App_Help_Url_Body");
    public static string App_Help_ExpectedStatus_Title => Get("App_Help_ExpectedStatus_Title");
    public static string App_Help_ExpectedStatus_Body => Get("App_Help_ExpectedStatus_Body");

    // History / Stats
    public static string App_Btn_History => Get("App_Btn_History");
    /// <summary>
    /// Captions such as Close and Refresh form another set of keys, separate from similarly worded
    /// buttons in other sections.
    /// </summary>
    public static string App_Btn_Export => Get("App_Btn_Export");
    public static string App_Btn_Close => Get("App_Btn_Close");
    public static string App_Btn_Refresh => Get("App_Btn_Refresh");
    public static string App_Stat_UpFmt => Get("App_Stat_UpFmt");
    public static string App_Stat_NA => Get("App_Stat_NA");

    // 通知フィルター / 履歴設定
    public static string App_Settings_Nav_Notify => Get("App_Settings_Nav_Notify");
    public static string App_Settings_Nav_History => Get("App_Settings_Nav_History");
    public static string App_Settings_Notify_Enable => Get("App_Settings_Notify_Enable");
    public static string App_Settings_Notify_FilterLabel => Get("App_Settings_Notify_FilterLabel");
    public static string App_Settings_Notify_Filter_All => Get("App_Settings_Notify_Filter_All");
    public static string App_Settings_Notify_Filter_Down => Get("App_Settings_Notify_Filter_Down");
    public static string App_Settings_Notify_Filter_Up => Get("App_Settings_Notify_Filter_Up");
    public static string App_Settings_Notify_Note => Get("App_Settings_Notify_Note");
    public static string App_Settings_History_RetentionLabel => Get("App_Settings_History_RetentionLabel");
    public static string App_Settings_History_Note => Get("App_Settings_History_Note");

    public static string App_History_Title => Get("App_History_Title");
    public static string App_History_PeriodLabel => Get("App_History_PeriodLabel");
    public static string App_History_Period_Today => Get("App_History_Period_Today");
    public static string App_History_Period_7d => Get("App_History_Period_7d");
    public static string App_History_Period_30d => Get("App_History_Period_30d");
    public static string App_History_TargetLabel => Get("App_History_TargetLabel");
    public static string App_History_TargetAll => Get("App_History_TargetAll");
    public static string App_History_TransitionLabel => Get("App_History_TransitionLabel");
    public static string App_History_Trans_All => Get("App_History_Trans_All");
    public static string App_History_Trans_ToDown => Get("App_History_Trans_ToDown");
    public static string App_History_Trans_ToUp => Get("App_History_Trans_ToUp");
    public static string App_History_Tab_List => Get("App_History_Tab_List");
    public static string App_History_Tab_Stats => Get("App_History_Tab_Stats");
    public static string App_History_CountFmt => Get("App_History_CountFmt");
    public static string App_HistCol_Time => Get("App_HistCol_Time");
    public static string App_HistCol_Target => Get("App_HistCol_Target");
    public static string App_HistCol_Change => Get("App_HistCol_Change");
    public static string App_HistCol_Protocol => Get("App_HistCol_Protocol");
    public static string App_HistCol_Rtt => Get("App_HistCol_Rtt");
    public static string App_StatCol_Target => Get("App_StatCol_Target");
    public static string App_StatCol_UpPct => Get("App_StatCol_UpPct");
    public static string App_StatCol_DownMin => Get("App_StatCol_DownMin");
    public static string App_StatCol_DownCount => Get("App_StatCol_DownCount");
    public static string App_StatCol_AvgRtt => Get("App_StatCol_AvgRtt");
    public static string App_Export_Title => Get("App_Export_Title");
    public static string App_Export_ItemsLabel => Get("App_Export_ItemsLabel");
    public static string App_Export_Item_History => Get("App_Export_Item_History");
    public static string App_Export_Item_Stats => Get("App_Export_Item_Stats");
    public static string App_Export_Item_Log => Get("App_Export_Item_Log");
    public static string App_Export_Item_Config => Get("App_Export_Item_Config");
    public static string App_Export_FormatLabel => Get("App_Export_FormatLabel");
    public static string App_Export_PeriodLabel => Get("App_Export_PeriodLabel");
    public static string App_Export_Button => Get("App_Export_Button");
    public static string App_Export_DoneFmt => Get("App_Export_DoneFmt");
    public static string App_Export_FailFmt => Get("App_Export_FailFmt");
    public static string App_Export_NothingSelected => Get("App_Export_NothingSelected");

    // ---------- プロファイル ----------
    // サイドバー / プロファイル管理
    public static string App_Btn_ToggleSidebar => Get("App_Btn_ToggleSidebar");
    /// <summary>
    /// A key absent from one culture's resources falls back to the neutral resources rather than
    /// failing. A partly translated satellite therefore shows mixed languages instead of blanks.
    /// </summary>
    public static string App_Sidebar_Title => Get("App_Sidebar_Title");
    public static string App_Sidebar_AddTooltip => Get("App_Sidebar_AddTooltip");
    public static string App_Profile_NameDialog_TitleNew => Get("App_Profile_NameDialog_TitleNew");
    public static string App_Profile_NameDialog_TitleRename => Get("App_Profile_NameDialog_TitleRename");
    public static string App_Profile_NameDialog_Label => Get("App_Profile_NameDialog_Label");
    public static string App_Profile_DefaultNewName => Get("App_Profile_DefaultNewName");
    public static string App_Profile_CopySuffix => Get("App_Profile_CopySuffix");
    public static string App_Profile_DeleteWhileActive => Get("App_Profile_DeleteWhileActive");
    public static string App_Profile_DeleteConfirmFmt => Get("App_Profile_DeleteConfirmFmt");
    public static string App_Profile_MoveDialog_Title => Get("App_Profile_MoveDialog_Title");
    public static string App_Profile_MoveDialog_Label => Get("App_Profile_MoveDialog_Label");

    // コンテキストメニュー
    public static string App_Profile_Ctx_Start => Get("App_Profile_Ctx_Start");
    /// <summary>
    /// Start and Stop are separate entries like the other pairs; a menu that shows one or the other
    /// must pick the property itself.
    /// </summary>
    public static string App_Profile_Ctx_Stop => Get("App_Profile_Ctx_Stop");
    public static string App_Profile_Ctx_Rename => Get("App_Profile_Ctx_Rename");
    public static string App_Profile_Ctx_Delete => Get("App_Profile_Ctx_Delete");
    public static string App_Profile_Ctx_Duplicate => Get("App_Profile_Ctx_Duplicate");
    public static string App_Profile_Ctx_AddTarget => Get("App_Profile_Ctx_AddTarget");

    // ウィンドウタイトル
    public static string App_WindowTitleFmt => Get("App_WindowTitleFmt");

    // 設定画面 Copyright/ライセンス項目
    public static string App_Settings_About_Copyright => Get("App_Settings_About_Copyright");
    public static string App_Settings_About_LicenseLabel => Get("App_Settings_About_LicenseLabel");

    // サイドバー「すべて表示」エントリー
    public static string App_Sidebar_ShowAll => Get("App_Sidebar_ShowAll");
    /// <summary>
    /// The tooltip and the label for the same sidebar entry are separate keys, so either can be
    /// translated or left untranslated on its own.
    /// </summary>
    public static string App_Sidebar_ShowAllTooltip => Get("App_Sidebar_ShowAllTooltip");

    // コンテキストメニュー「プロファイルへ移動」
    public static string App_Ctx_MoveToProfile => Get("App_Ctx_MoveToProfile");

    // ステータスバー / サイドバー要約
    public static string App_Col_Profile => Get("App_Col_Profile");
    /// <summary>
    /// Adding a new text means adding a property here and an entry under the same key in the
    /// neutral resources. The neutral set is the last stop of the fallback chain, so a key found
    /// only in a satellite reads as null under any other culture.
    /// </summary>
    public static string App_Status_ProfilesFmt => Get("App_Status_ProfilesFmt");
    public static string App_Sidebar_ProfileSummaryFmt => Get("App_Sidebar_ProfileSummaryFmt");
    public static string App_Sidebar_ProfileSummaryStoppedFmt => Get("App_Sidebar_ProfileSummaryStoppedFmt");
}
