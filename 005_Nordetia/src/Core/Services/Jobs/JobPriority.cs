/*
 * Priority levels whose integer values rise from Low 0 to VeryHigh 3.
 */
namespace Nordetia.Core.Services.Jobs
{
    public enum JobPriority
    {
        Low = 0,
        Normal = 1,
        High = 2,
        VeryHigh = 3
    }
}
