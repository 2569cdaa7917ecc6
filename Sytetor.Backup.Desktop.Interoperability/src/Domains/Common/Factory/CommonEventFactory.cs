/*
 * Inherits all event factory behaviour and adds no members here.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Factory;

public class CommonEventFactory : EventFactory, ICommonEventFactory
{
}
