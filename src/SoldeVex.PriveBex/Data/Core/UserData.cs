/*
 * The calling user's name and language id, which Program fills in.
 */
namespace SoldeVex.PriveBex.Data.Core
{
    public class UserData
    {
        public string UserName { get; set; }
        public string LangId { get; set; }
    }
}
