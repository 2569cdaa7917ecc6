/*
 * Turns free-text log or exception messages into codes of the form NB-BN-AG-nnnn by searching each
 * message for known phrases. A static phrase-to-code table is built once, before first use, and is
 * only read afterwards. GetErrorCode walks that table and returns the code of the first phrase
 * found anywhere in the message. PrefixWithErrorCode builds on it to put that code in front of the
 * text. Matching ignores case and works on substrings, so a phrase matches wherever it appears
 * inside a longer message, and messages that match nothing come back as null or unchanged rather
 * than raising an error.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;

/// <summary>
/// Maps common error log patterns to NB-BN-AG-xxxx error codes.
/// </summary>
public static class LogErrorCodeMapping
{
    /// <summary>
    /// The OrdinalIgnoreCase comparer only governs key uniqueness here, since lookups loop over the
    /// entries instead of indexing. Adding a phrase that equals an existing key apart from case
    /// makes the collection initializer's Add throw; that surfaces as a failure of the type's
    /// static initialization and breaks every call into the class. Comparison is ordinal, so a key
    /// such as "couldn't create share" matches only a straight apostrophe, not a typographic one.
    /// Because matching is by substring, a short key such as "license" or "duplicate" claims any
    /// message containing that word. For example, "License check failed" maps to NB-BN-AG-0607.
    /// </summary>
    private static readonly Dictionary<string, string> ErrorCodeMatrix = new(StringComparer.OrdinalIgnoreCase)
    {
        // Authentication and Authorization (NB-BN-AG-01xx)
        { "authentication failed", "NB-BN-AG-0100" },
        { "unauthorized", "NB-BN-AG-0101" },
        { "access token", "NB-BN-AG-0102" },
        { "login failed", "NB-BN-AG-0103" },
        { "token refresh", "NB-BN-AG-0104" },
        { "invalid credentials", "NB-BN-AG-0105" },
        { "session expired", "NB-BN-AG-0106" },
        { "permission denied", "NB-BN-AG-0107" },
        { "unable to recover the token", "NB-BN-AG-0108" },
        { "unable to renew token", "NB-BN-AG-0109" },

        // File and I/O System (NB-BN-AG-02xx)
        { "file not found", "NB-BN-AG-0200" },
        { "access denied", "NB-BN-AG-0201" },
        { "disk full", "NB-BN-AG-0202" },
        { "path not found", "NB-BN-AG-0203" },
        { "file in use", "NB-BN-AG-0204" },
        { "file sync denied", "NB-BN-AG-0205" },
        { "file copy failed", "NB-BN-AG-0206" },
        { "file move failed", "NB-BN-AG-0207" },
        { "file delete failed", "NB-BN-AG-0208" },
        { "directory not found", "NB-BN-AG-0209" },
        { "invalid path", "NB-BN-AG-0210" },
        { "file read error", "NB-BN-AG-0211" },
        { "file write error", "NB-BN-AG-0212" },
        { "file hash", "NB-BN-AG-0213" },
        { "checksum mismatch", "NB-BN-AG-0214" },
        { "file size mismatch", "NB-BN-AG-0215" },
        { "symbolic link", "NB-BN-AG-0216" },
        { "reparse point", "NB-BN-AG-0217" },
        { "file already exists", "NB-BN-AG-0218" },
        { "unable to find specified file", "NB-BN-AG-0219" },

        // Database and Data Management (NB-BN-AG-03xx)
        { "database backup creation failed", "NB-BN-AG-0300" },
        { "database backup file version creation failed", "NB-BN-AG-0301" },
        { "database backup task execution failed", "NB-BN-AG-0302" },
        { "couldn't create database backup task", "NB-BN-AG-0303" },
        { "couldn't create usn database backup task", "NB-BN-AG-0304" },
        { "database backup failed", "NB-BN-AG-0305" },
        { "sql connection", "NB-BN-AG-0306" },
        { "database restore failed", "NB-BN-AG-0307" },
        { "native backup error", "NB-BN-AG-0308" },
        { "vss snapshot", "NB-BN-AG-0309" },
        { "shadow copy", "NB-BN-AG-0310" },
        { "sql server error", "NB-BN-AG-0311" },
        { "database connection", "NB-BN-AG-0312" },
        { "query execution failed", "NB-BN-AG-0313" },
        { "transaction failed", "NB-BN-AG-0314" },
        { "backup set", "NB-BN-AG-0315" },
        { "database offline", "NB-BN-AG-0316" },

        // Synchronization and Data Transfer (NB-BN-AG-04xx)
        { "exception at synchronization", "NB-BN-AG-0400" },
        { "synchronization failed", "NB-BN-AG-0401" },
        { "upload failed", "NB-BN-AG-0402" },
        { "download failed", "NB-BN-AG-0403" },
        { "sync error", "NB-BN-AG-0404" },
        { "file sync failed", "NB-BN-AG-0405" },
        { "folder sync failed", "NB-BN-AG-0406" },
        { "sync interrupted", "NB-BN-AG-0407" },
        { "partial upload", "NB-BN-AG-0408" },
        { "transfer failed", "NB-BN-AG-0409" },
        { "chunk upload failed", "NB-BN-AG-0410" },
        { "multipart upload", "NB-BN-AG-0411" },
        { "resume upload failed", "NB-BN-AG-0412" },
        { "upload cancelled", "NB-BN-AG-0413" },
        { "download cancelled", "NB-BN-AG-0414" },
        { "bandwidth limit", "NB-BN-AG-0415" },
        { "throttle", "NB-BN-AG-0416" },

        // Network and Connectivity (NB-BN-AG-05xx)
        { "connection refused", "NB-BN-AG-0500" },
        { "cloud error", "NB-BN-AG-0502" },
        { "api error", "NB-BN-AG-0503" },
        { "server unavailable", "NB-BN-AG-0504" },
        { "service unavailable", "NB-BN-AG-0505" },
        { "connection lost", "NB-BN-AG-0506" },
        { "network error", "NB-BN-AG-0507" },
        { "dns resolution", "NB-BN-AG-0508" },
        { "ssl error", "NB-BN-AG-0509" },
        { "tls error", "NB-BN-AG-0510" },
        { "proxy error", "NB-BN-AG-0511" },
        { "gateway error", "NB-BN-AG-0512" },
        { "rate limit", "NB-BN-AG-0513" },
        { "quota exceeded", "NB-BN-AG-0514" },
        { "cloud storage", "NB-BN-AG-0515" },
        { "s3 error", "NB-BN-AG-0516" },
        { "azure blob", "NB-BN-AG-0517" },
        { "ftp error", "NB-BN-AG-0518" },

        // Configuration and Settings (NB-BN-AG-06xx)
        { "configuration error", "NB-BN-AG-0600" },
        { "invalid setting", "NB-BN-AG-0601" },
        { "config not found", "NB-BN-AG-0602" },
        { "invalid configuration", "NB-BN-AG-0603" },
        { "settings load failed", "NB-BN-AG-0604" },
        { "settings save failed", "NB-BN-AG-0605" },
        { "policy violation", "NB-BN-AG-0606" },
        { "license", "NB-BN-AG-0607" },
        { "registration failed", "NB-BN-AG-0608" },
        { "activation failed", "NB-BN-AG-0609" },
        { "unable to get the account policy", "NB-BN-AG-0610" },

        // System and Service Management (NB-BN-AG-07xx)
        { "module initialization", "NB-BN-AG-0700" },
        { "service failure", "NB-BN-AG-0701" },
        { "module failed", "NB-BN-AG-0702" },
        { "service start failed", "NB-BN-AG-0703" },
        { "service stop failed", "NB-BN-AG-0704" },
        { "component initialization", "NB-BN-AG-0705" },
        { "plugin load failed", "NB-BN-AG-0706" },
        { "dependency missing", "NB-BN-AG-0707" },
        { "initialization error", "NB-BN-AG-0708" },
        { "startup failed", "NB-BN-AG-0709" },
        { "shutdown error", "NB-BN-AG-0710" },
        { "module load failed", "NB-BN-AG-0711" },
        { "assembly load", "NB-BN-AG-0712" },

        // Encryption and Security (NB-BN-AG-08xx)
        { "encryption failed", "NB-BN-AG-0800" },
        { "decryption failed", "NB-BN-AG-0801" },
        { "certificate", "NB-BN-AG-0802" },
        { "key generation", "NB-BN-AG-0803" },
        { "signature verification", "NB-BN-AG-0804" },
        { "hash mismatch", "NB-BN-AG-0805" },
        { "security error", "NB-BN-AG-0806" },
        { "cryptographic", "NB-BN-AG-0807" },
        { "invalid key", "NB-BN-AG-0808" },
        { "key not found", "NB-BN-AG-0809" },
        { "encryption key", "NB-BN-AG-0810" },

        // Restore and Recovery (NB-BN-AG-09xx)
        { "restore failed", "NB-BN-AG-0900" },
        { "restore error", "NB-BN-AG-0901" },
        { "recovery failed", "NB-BN-AG-0902" },
        { "restore cancelled", "NB-BN-AG-0903" },
        { "restore interrupted", "NB-BN-AG-0904" },
        { "version not found", "NB-BN-AG-0905" },
        { "backup not found", "NB-BN-AG-0906" },
        { "restore point", "NB-BN-AG-0907" },
        { "rollback failed", "NB-BN-AG-0908" },

        // Version and Delta Management (NB-BN-AG-10xx)
        { "version creation failed", "NB-BN-AG-1000" },
        { "bulk version creation failed", "NB-BN-AG-1001" },
        { "version couldn't be created", "NB-BN-AG-1002" },
        { "signature upload failed", "NB-BN-AG-1003" },
        { "delta append failed", "NB-BN-AG-1004" },
        { "version mismatch", "NB-BN-AG-1005" },
        { "delta generation", "NB-BN-AG-1006" },
        { "patch failed", "NB-BN-AG-1007" },
        { "version conflict", "NB-BN-AG-1008" },
        { "update failed", "NB-BN-AG-1009" },
        { "signature mismatch", "NB-BN-AG-1010" },
        { "delta creation", "NB-BN-AG-1011" },
        { "version upload", "NB-BN-AG-1012" },
        { "chunk verification", "NB-BN-AG-1013" },

        // Job Scheduling and Task Management (NB-BN-AG-11xx)
        { "job not created", "NB-BN-AG-1100" },
        { "task already running", "NB-BN-AG-1101" },
        { "schedule failed", "NB-BN-AG-1102" },
        { "task execution failed", "NB-BN-AG-1103" },
        { "job failed", "NB-BN-AG-1104" },
        { "scheduler error", "NB-BN-AG-1105" },
        { "task cancelled", "NB-BN-AG-1106" },
        { "task timeout", "NB-BN-AG-1107" },
        { "queue full", "NB-BN-AG-1108" },
        { "worker failed", "NB-BN-AG-1109" },
        { "backup job", "NB-BN-AG-1110" },
        { "task handler", "NB-BN-AG-1111" },

        // Folder Management (NB-BN-AG-12xx)
        { "folder move failed", "NB-BN-AG-1200" },
        { "folder delete failed", "NB-BN-AG-1201" },
        { "folder creation failed", "NB-BN-AG-1202" },
        { "monitored folder", "NB-BN-AG-1203" },
        { "folder backup failed", "NB-BN-AG-1204" },
        { "folder not found", "NB-BN-AG-1205" },
        { "folder access denied", "NB-BN-AG-1206" },
        { "folder enumeration", "NB-BN-AG-1207" },
        { "directory traversal", "NB-BN-AG-1208" },
        { "unable to monitor", "NB-BN-AG-1209" },

        // USN Journal and NTFS (NB-BN-AG-13xx)
        { "usn journal", "NB-BN-AG-1300" },
        { "usn record", "NB-BN-AG-1301" },
        { "journal read", "NB-BN-AG-1302" },
        { "change journal", "NB-BN-AG-1303" },
        { "ntfs error", "NB-BN-AG-1304" },
        { "volume error", "NB-BN-AG-1305" },
        { "drive not ready", "NB-BN-AG-1306" },
        { "volume not found", "NB-BN-AG-1307" },

        // HTTP and Protocol (NB-BN-AG-14xx)
        { "http error", "NB-BN-AG-1400" },
        { "http request failed", "NB-BN-AG-1401" },
        { "bad request", "NB-BN-AG-1402" },
        { "internal server error", "NB-BN-AG-1404" },
        { "bad gateway", "NB-BN-AG-1405" },
        { "socket error", "NB-BN-AG-1406" },
        { "connection reset", "NB-BN-AG-1407" },
        { "connection closed", "NB-BN-AG-1408" },
        { "request timeout", "NB-BN-AG-1409" },
        { "response error", "NB-BN-AG-1410" },

        // Email Processing (NB-BN-AG-15xx)
        { "unable to get email files", "NB-BN-AG-1500" },
        { "unable to mark the specified file", "NB-BN-AG-1501" },
        { "unable to de-mark the specified file", "NB-BN-AG-1502" },
        { "unable save the backup list", "NB-BN-AG-1503" },

        // Sharing and Collaboration (NB-BN-AG-16xx)
        { "couldn't create share", "NB-BN-AG-1600" },
        { "couldn't create address book", "NB-BN-AG-1601" },
        { "wrong type of request", "NB-BN-AG-1602" },

        // Generic and Unknown (NB-BN-AG-90xx)
        { "unexpected error", "NB-BN-AG-9000" },
        { "exception occurred", "NB-BN-AG-9001" },
        { "operation failed", "NB-BN-AG-9002" },
        { "invalid operation", "NB-BN-AG-9003" },
        { "null reference", "NB-BN-AG-9004" },
        { "argument exception", "NB-BN-AG-9005" },
        { "invalid argument", "NB-BN-AG-9006" },
        { "out of memory", "NB-BN-AG-9007" },
        { "stack overflow", "NB-BN-AG-9008" },
        { "object disposed", "NB-BN-AG-9009" },
        { "not implemented", "NB-BN-AG-9010" },
        { "not supported", "NB-BN-AG-9011" },
        { "format exception", "NB-BN-AG-9012" },
        { "serialization error", "NB-BN-AG-9013" },
        { "deserialization error", "NB-BN-AG-9014" },
        { "json error", "NB-BN-AG-9015" },
        { "xml error", "NB-BN-AG-9016" },
        { "parse error", "NB-BN-AG-9017" },
        { "conversion failed", "NB-BN-AG-9018" },
        { "validation failed", "NB-BN-AG-9019" },
        { "constraint violation", "NB-BN-AG-9020" },
        { "duplicate", "NB-BN-AG-9021" },
        { "deadlock", "NB-BN-AG-9023" },
        { "race condition", "NB-BN-AG-9024" },
        { "thread abort", "NB-BN-AG-9025" },
        { "cancellation", "NB-BN-AG-9026" },
        { "index out of range", "NB-BN-AG-9029" },
        { "error occurred", "NB-BN-AG-9030" },
        { "exception at stream", "NB-BN-AG-9031" },
        { "couldn't create known user", "NB-BN-AG-9032" },
    };

    /// <summary>
    /// Returns the code of the first table entry whose phrase occurs in the message, or null when
    /// none does. Several phrases sit inside others, such as "access denied" within "folder access
    /// denied" or "version creation failed" within "bulk version creation failed". One message can
    /// therefore match more than one entry, and the result is whichever the loop reaches first.
    /// Each call is a linear scan, so a message matching nothing is searched for every key in the
    /// table.
    /// </summary>
    public static string? GetErrorCode(string message)
    {
        // Null and empty messages return null at once; without this guard a null message would
        // throw at the Contains call below. A whitespace-only message is not caught here; it goes
        // through the loop and, matching no phrase, also ends in null.
        if (string.IsNullOrEmpty(message))
        {
            return null;
        }

        // Iterates the entries rather than looking a key up, because the message is free text that
        // only needs to contain a phrase, not equal one.
        foreach (KeyValuePair<string, string> mapping in ErrorCodeMatrix)
        {
            // Case is ignored on the message side too. "Upload Failed for chunk 3" contains
            // "upload failed" and yields NB-BN-AG-0402.
            if (message.Contains(mapping.Key, StringComparison.OrdinalIgnoreCase))
            {
                // Returns at the first hit, so once one phrase matches, no later entry is tested.
                return mapping.Value;
            }
        }

        // Reached when no phrase occurs anywhere in the message; for example, "Disk quota reached"
        // matches no key and gives null, which callers must handle.
        return null;
    }

    /// <summary>
    /// Returns "code: message" when a phrase matches and the message untouched otherwise. For
    /// example, "Access denied while opening report" becomes "NB-BN-AG-0201: Access denied while
    /// opening report". A null message comes back as null and an empty one as empty. Calling it on
    /// text that already carries a prefix adds a second one, because the original phrase is still
    /// present. For example, "NB-BN-AG-0402: Upload failed" becomes "NB-BN-AG-0402: NB-BN-AG-0402:
    /// Upload failed".
    /// </summary>
    public static string PrefixWithErrorCode(string message)
    {
        // All matching is delegated to GetErrorCode, so any change to the table or its matching
        // rules changes the prefixes produced here as well.
        string? errorCode = GetErrorCode(message);
        // The code and the message are joined by a colon and one space; the message text is kept
        // exactly as passed in, including its case.
        return errorCode != null ? $"{errorCode}: {message}" : message;
    }
}
