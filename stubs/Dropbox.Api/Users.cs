// Stand-in for the Dropbox.Api SDK (not served here), written for this project: only the members
// DropboxWrapper calls, working on a local folder. This file: the account of the local drive,
// named after the local user.
using System;
using System.Threading.Tasks;

namespace Dropbox.Api.Users
{
    public class Name
    {
        public string DisplayName { get; internal set; }
    }

    public class FullAccount
    {
        public Name Name { get; internal set; }

        public string Email { get; internal set; }
    }
}

namespace Dropbox.Api.Users.Routes
{
    public class UsersUserRoutes
    {
        internal UsersUserRoutes()
        {
        }

        public Task<FullAccount> GetCurrentAccountAsync()
        {
            var account = new FullAccount
            {
                Name = new Name { DisplayName = Environment.UserName },
                Email = Environment.UserName + "@localhost"
            };
            return Task.FromResult(account);
        }
    }
}
