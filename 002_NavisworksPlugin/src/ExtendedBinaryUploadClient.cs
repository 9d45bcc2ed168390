namespace NavisworksPlugin
{
    /// <summary>
    /// The binary upload client; raises a refused upload (unknown slot, bad part) as its own exception.
    /// </summary>
    public class ExtendedBinaryUploadClient : BinaryUploadClient
    {
        public ExtendedBinaryUploadClient(string serviceurl) : base(serviceurl)
        {
        }

        protected override ServerException CreateServerException(int resultCode, string message)
        {
            if (resultCode == ResultInvalidInput)
                return new InvalidInputException(message);
            return base.CreateServerException(resultCode, message);
        }

        public class InvalidInputException : ServerException
        {
            public InvalidInputException(string message) : base(ResultInvalidInput, message) { }
        }
    }
}
