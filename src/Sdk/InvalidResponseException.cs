/*
 * Thrown by Response.Validate when a reply is not OK, carrying the raw reply text in Response.
 */
namespace GarvoNo.Sdk
{
    public class InvalidResponseException : System.Exception
    {
        public string Response { get; set; }

        public InvalidResponseException(string message, string rawValue)
            : base(message)
        {
            this.Response = rawValue;
        }
    }
}
