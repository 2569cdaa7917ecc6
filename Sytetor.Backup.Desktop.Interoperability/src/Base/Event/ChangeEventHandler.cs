/*
 * Async handler signature receiving the old value, the new value and the changing component.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Event;

public delegate Task ChangeEventHandler<in TChanged>(TChanged oldValue, TChanged newValue, IComponent changeSource);
