/*
 * The kinds of save a hook can be called for; names must match exactly.
 */
namespace SoldeVex.PriveBex.Data.Element
{
    public enum ActionSave
    {
        New,
        Edit,
        Delete,
        Submit
    }
}
