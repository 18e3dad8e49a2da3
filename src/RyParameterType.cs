/*
 * Declares two enums; RyTableType's members take implicit values 0 and 1.
 */
namespace Briviria.RyServer
{
    public enum RyParameterType
    {
        ptUnknown = 0,
        ptIn = 1,
        ptInOut = 2,
        ptOut = 3,
        ptReturn = 4,
    }

    public enum RyTableType
    {
        ttTable,
        ttView
    }
}
