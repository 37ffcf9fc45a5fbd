// Stand-in for Plugin.Permissions (package Plugin.Permissions, the enum API of v3-5): a permission
// is granted unless the setting EVENTSAPP_PERMISSIONS_DENIED (a comma list such as
// "Camera,Location") names it; a request is shown on the screen with its answer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;
using Xamarin.Forms.Platform.Text;

namespace Plugin.Permissions
{
    public static class CrossPermissions
    {
        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();
    }

    public class PermissionsImplementation
    {
        internal PermissionsImplementation()
        {
        }

        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission)
        {
            var denied = (Environment.GetEnvironmentVariable("EVENTSAPP_PERMISSIONS_DENIED") ?? "")
                .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var status = denied.Any(d => string.Equals(d, permission.ToString(), StringComparison.OrdinalIgnoreCase))
                ? PermissionStatus.Denied
                : PermissionStatus.Granted;
            return Task.FromResult(status);
        }

        public async Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            var result = new Dictionary<Permission, PermissionStatus>();
            foreach (var permission in permissions)
            {
                result[permission] = await CheckPermissionStatusAsync(permission);
                Screen.Notice($"Permission {permission} asked: {result[permission]}");
            }
            return result;
        }

        /// <summary>True when the permission has been refused, so the app should say why it needs it.</summary>
        public async Task<bool> ShouldShowRequestPermissionRationaleAsync(Permission permission)
        {
            return await CheckPermissionStatusAsync(permission) == PermissionStatus.Denied;
        }
    }
}

namespace Plugin.Permissions.Abstractions
{
    public enum Permission
    {
        Camera,
        Location,
        Storage,
        Calendar
    }

    public enum PermissionStatus
    {
        Denied,
        Granted
    }
}
