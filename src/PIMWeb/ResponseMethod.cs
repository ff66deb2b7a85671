/*
 * A callback type that takes a ResponseInfo and returns nothing.
 */
namespace PIMWeb
{
    public delegate void ResponseMethod(ResponseInfo ri);
}
