using System;
using System.Collections.Generic;

namespace SPING.Core.Config
{
    /// <summary>
    /// Event args raised by <see cref="ConfigWatcher.ConfigError"/> when
    /// a hot-reload attempt could not produce a usable config. Either the
    /// file failed to read at all (<see cref="Exception"/> set, Errors
    /// null) or it parsed but failed schema validation (<see cref="Errors"/>
    /// set, Exception null).
    ///
    /// In both cases the active <see cref="ConfigWatcher.Current"/> config
    /// is unchanged — implementations propagate the error to the user via
    /// GUI balloon / TTS without dropping the running daemon.
    /// </summary>
    public sealed class ConfigErrorArgs : EventArgs
    {
        /// <summary>Absolute path of the config file that failed.</summary>
        public string Path { get; set; }

        /// <summary>
        /// JSON Pointer paths + messages from the validator. Null when
        /// failure was at the I/O stage (e.g. file locked, JSON syntax
        /// error from the parser).
        /// </summary>
        public IReadOnlyList<string> Errors { get; set; }

        /// <summary>
        /// The exception thrown by the reader, or null when the file
        /// parsed but validation rejected its content.
        /// </summary>
        public Exception Exception { get; set; }
    }
}
