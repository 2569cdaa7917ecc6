/*
 * Exposes the shared ServiceMessageFactory behaviour under the detection domain's message factory
 * interface.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Domains.RWDetection.Factory;

namespace Sytetor.Backup.Desktop.RWDetection.Factories;

public class RWDetectionMessageFactrory: ServiceMessageFactory, IRWDetectionMessageFactory{

}
