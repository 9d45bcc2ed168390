using NavisworksPlugin.Box;

namespace NavisworksPlugin
{
    /// <summary>
    /// The Box service client of the Navisworks plug-in; raises a refusal meant for the user as its own exception.
    /// </summary>
    public class BoxService : BoxCADServiceClient
    {
        public BoxService(string auth, int projectID, string serviceurl) : base(auth, projectID, BoxCADServiceCADProgramEnum.Navisworks, serviceurl)
        {
        }

        protected override ServerException CreateServerException(int resultCode, string message)
        {
            if (resultCode == ResultInvalidUserInput)
                return new InvalidUserInputException(message);
            return base.CreateServerException(resultCode, message);
        }

        public class InvalidUserInputException : ServerException
        {
            public InvalidUserInputException(string message) : base(ResultInvalidUserInput, message) { }
        }
    }
}
