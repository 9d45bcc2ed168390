using NavisworksPlugin.CADService;

namespace NavisworksPlugin
{
    /// <summary>
    /// The CAD service client of the Navisworks plug-in; raises the service's refusals as its own exceptions.
    /// </summary>
    public class NavisworksClient : CADClient
    {
        public NavisworksClient(string auth, string serviceurl) : base(auth, CADServiceCommandsCADProgramEnum.Navisworks, serviceurl)
        {
        }

        protected override ServerException CreateServerException(int resultCode, string message)
        {
            switch (resultCode)
            {
                case ResultUnknownAuthentication: return new UnknownAuthenticationException(message);
                case ResultInvalidInput: return new InvalidInputException(message);
                case ResultInvalidUserInput: return new InvalidUserInputException(message);
                default: return base.CreateServerException(resultCode, message);
            }
        }

        public class UnknownAuthenticationException : ServerException
        {
            public UnknownAuthenticationException(string message) : base(ResultUnknownAuthentication, message) { }
        }

        public class InvalidInputException : ServerException
        {
            public InvalidInputException(string message) : base(ResultInvalidInput, message) { }
        }

        public class InvalidUserInputException : ServerException
        {
            public InvalidUserInputException(string message) : base(ResultInvalidUserInput, message) { }
        }
    }
}
