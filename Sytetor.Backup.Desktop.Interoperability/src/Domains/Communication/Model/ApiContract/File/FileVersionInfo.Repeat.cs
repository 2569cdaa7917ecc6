/*
 * Describes one stored version of a file: sizes, hash, date, number and type, with links to its
 * base and shift by id, the owning file and base version as objects, and a message and error code.
 * ToString joins id, number, type, date and status into one line.
 */
using Newtonsoft.Json;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Communication.Model.ApiContract.File;

public class FileVersionInfo
{
    public long     Id                    { get; set; }
    public long     FileId                { get; set; }
    public string   Name                  { get; set; }
    public long     Length                { get; set; }
    public long     RealLength            { get; set; }
    public string   Hash                  { get; set; }
    public DateTime VersionDate { get; set; }
    public long     VersionNumber         { get; set; }
    public string VersionType { get; set; }
    /// <summary>
    /// Null when the version has no base link; Base holds the nested base version object when it is
    /// sent.
    /// </summary>
    public long? BaseId { get; set; }
    public long? ShiftId { get; set; }
    public long     CreatedBy             { get; set; }
    public string CreatedByType { get; set; }
    public long     StatusId              { get; set; }
    public DateTime? DeletedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public FileInfo File { get; set; }
    public FileVersionInfo           Base    { get; set; }
    public string Message { get; set; }

    /// <summary>
    /// Read from the code key; the enum type decides which values can be parsed.
    /// </summary>
    [JsonProperty("code")]
    public VersionCreateErrorCode VersionCreateErrorCode { get; set; }

    public string ChainId { get; set; }
    public int NativeVersionNumber { get; set; }

    /// <inheritdoc />
    public override string ToString()
    {
        // VersionDate is formatted with the current culture, so the same version prints
        // differently on machines with different locales.
        return $"Id: {Id}, Version Number: {VersionNumber}, Version Type: {VersionType}, Version Date: {VersionDate}, StatusId: {StatusId}";
    }
}
