/*
 * Four connection engine lifecycle states, numbered 0 through 3 in order.
 */
namespace Obravik
{
    /// <summary>접속 엔진의 상태.</summary>
    public enum EngineState
    {
        Stopped = 0,
        Starting = 1,
        Started = 2,
        Stopping = 3,
    }
}
