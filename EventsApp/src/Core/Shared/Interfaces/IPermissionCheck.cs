/*
 * Contract that asynchronously checks a Plugin.Permissions Permission and returns a bool.
 */
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace EventsApp.Core.Shared.Interfaces
{
    public interface IPermissionCheck
    {
        Task<bool> CheckPermission(Permission permission);
    }
}
