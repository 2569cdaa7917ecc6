/*
 * Ties the shared EventFactory behaviour to the detection domain's event factory interface.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Factory;

namespace Sytetor.Backup.Desktop.RWDetection.Factories;

public class RWDetectionEventFactory: EventFactory, IRWDetectionEventFactory{

}
