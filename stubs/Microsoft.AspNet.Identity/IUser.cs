// Stand-in for Microsoft.AspNet.Identity's IUser: a user as the identity system sees it.
namespace Microsoft.AspNet.Identity
{
    public interface IUser : IUser<string>
    {
    }

    public interface IUser<out TKey>
    {
        TKey Id { get; }

        string UserName { get; set; }
    }
}
