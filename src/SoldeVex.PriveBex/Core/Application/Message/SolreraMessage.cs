/*
 * A message's id, its text and its kind; Success and Error are the only kinds.
 */
namespace SoldeVex.PriveBex.Core.Application.Message
{
    public enum MessageType
    {
        Success,
        Error
    }

    public class SolreraMessage
    {
        public string id { get; set; }
        public string text { get; set; }
        public MessageType type { get; set; }
    }
}
