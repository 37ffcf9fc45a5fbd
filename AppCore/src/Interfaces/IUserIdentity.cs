/*
 * The signed-in user: an identifier, a name and its claims.
 */
namespace AppCore.Interfaces
{
    public interface IUserIdentity
    {
        string UserIdentifier { get; }

        string UserName { get; }

        string[] GetClaims();
    }
}
