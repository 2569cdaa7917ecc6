namespace Sytetor.Backup.Desktop.Interoperability.Domains.VersionManagement.VSS
{
    /// <summary>
    /// Stand-in for the helper the host registers on Windows, which reads files through the Volume
    /// Shadow Copy service. That service is not part of this build, so it reads the live files the
    /// way DummyVssHelper does.
    /// </summary>
    public class VSSHelper : DummyVssHelper
    {
    }
}
