/*
 * Defines a delegate signature that maps a logged event to an event type.
 */
using elrevex.onguard.eventing;
using VideoOS.Platform.AccessControl;

namespace OnGuard.SDK
{
    /// <summary>
    /// Being internal, only code within this assembly can use this signature.
    /// </summary>
    internal delegate EventType GetEventTypeDelegate(LoggedEvent loggedEvent);
}
