/*
 * Three states, Off, Full and Guest, numbered from zero.
 */
namespace PIMWeb
{
    public enum loggedState
    {
        Off = 0,
        Full = 1,
        Guest = 2
    }
}
