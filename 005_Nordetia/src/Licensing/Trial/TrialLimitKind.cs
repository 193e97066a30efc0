/*
 * Internal enum of two trial limit kinds: days (0) and runtime minutes (1).
 */
namespace Nordetia.Licensing.Trial
{
    enum TrialLimitKind
    {
        Trial_Days = 0,
        Runtime_Minutes = 1
    }
}
