/*
 * Contract for unregistering from remote notifications and handing over a device token typed only
 * as Object.
 */
using System;

namespace EventsApp.Core
{
    public interface INotificationService
    {
        void UnRegisterForRemote();
        void SetDeviceToken(Object token);
    }
}
