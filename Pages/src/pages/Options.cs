/*
 * Immutable records that carry logging, path and API server settings.
 */
using System;
using System.Net;

namespace Pages
{
    /// <summary>
    /// LogOptions: record of logging settings
    /// </summary>
    public sealed record LogOptionsRecord(
        string SessionID,
        string CustomID,
        string CustomLogPath,
        int MaxLogFileSize,
        int MaxLogRotationCount,
        int MaxLogDirectorySize,
        int MaxLogFileAge,
        bool UseCustomID,
        bool ShowCustomID,
        bool UseCustomPath
        )
    {
        /// <summary>
        /// Convert to array of strings.
        /// </summary>
        /// <returns>string[]: the record's values as strings.</returns>
        public string[] ToArray()
        {
            // Values follow the constructor's parameter order; numbers and flags go through
            // ToString, so flags become "True" or "False".
            return [
                SessionID,
                CustomID,
                CustomLogPath,
                 MaxLogFileSize.ToString(),
                MaxLogRotationCount.ToString(),
                MaxLogDirectorySize.ToString(),
                MaxLogFileAge.ToString(),
                UseCustomID.ToString(),
                ShowCustomID.ToString(),
                UseCustomPath.ToString()
            ];
        }
    }


    public sealed record PathOptionsRecord(string ProfilesDir);

    /// <summary>
    /// Used by the API dialog to send a new port to the server together with its current enabled
    /// flag and address.
    /// </summary>
    public sealed record APIOptionsRecord(
        bool EnableAPIServer,
        IPAddress IPAddress,
        ushort Port
        );
}
