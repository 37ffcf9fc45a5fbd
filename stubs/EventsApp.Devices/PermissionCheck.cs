// Stand-in for the Android side of IPermissionCheck (its implementation is not in the tree): a
// permission not yet granted is asked for, as Android asks the person, and the answer is returned.
using System.Threading.Tasks;
using EventsApp.Core.Shared.Interfaces;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;

namespace EventsApp.Devices
{
    [Nostromo.Dependency]
    public class PermissionCheck : IPermissionCheck
    {
        public async Task<bool> CheckPermission(Permission permission)
        {
            if (await CrossPermissions.Current.CheckPermissionStatusAsync(permission) == PermissionStatus.Granted)
                return true;
            var result = await CrossPermissions.Current.RequestPermissionsAsync(permission);
            return result.TryGetValue(permission, out var status) && status == PermissionStatus.Granted;
        }
    }
}
