/*
 * Declares an empty Protocol class in the Protocol namespace.
 */
using LinkUtils;

namespace Protocol
{
    public class Protocol
    {
    }
}
