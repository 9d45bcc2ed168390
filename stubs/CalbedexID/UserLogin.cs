// Stand-in for CalbedexID.ClientLib sign-in: instead of the sign-in window it gives back the auth token and environment
// set in the environment variables CALBEDEXID_AUTH and CALBEDEXID_ENVIRONMENT (no token: the user aborted).
using System;

namespace CalbedexID.ClientLib
{
    public class LoginInfo
    {
        public string Auth { get; set; }
        public string Environment { get; set; }
    }

    public static class UserLogin
    {
        public static LoginInfo LoginUser(string defaultUserServiceEndpoint, Func<object, string> environmentToUserServiceEndpoint, IntPtr owner)
        {
            var auth = System.Environment.GetEnvironmentVariable("CALBEDEXID_AUTH");
            if (string.IsNullOrEmpty(auth))
                return null;
            return new LoginInfo { Auth = auth, Environment = System.Environment.GetEnvironmentVariable("CALBEDEXID_ENVIRONMENT") };
        }

        /// <summary>Nothing is kept between sign-ins: the next one reads the settings again.</summary>
        public static void Logout()
        {
        }
    }

    public static class Login
    {
        /// <summary>The e-mail part of a token of the form "e-mail:secret" (the whole token when it has no such part).</summary>
        public static string GetEMailPart(string auth)
        {
            if (auth == null)
                return null;
            int i = auth.IndexOf(':');
            return i < 0 ? auth : auth.Substring(0, i);
        }
    }
}

namespace CalbedexID.ClientLib.UserService
{
    public class User
    {
        public string Guid { get; set; }
    }

    public class UserResponse
    {
        public User User { get; set; }
    }

    public class BackendServiceClient
    {
        public BackendServiceClient(string serviceUrl)
        {
        }

        /// <summary>The user of a token: its e-mail part, and a guid derived from it.</summary>
        public UserResponse GetUserFromAuth(string auth)
        {
            var email = Login.GetEMailPart(auth) ?? "";
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                var guid = new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(email)));
                return new UserResponse { User = new User { Guid = guid.ToString() } };
            }
        }
    }
}
