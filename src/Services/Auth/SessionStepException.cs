using System;
using System.Threading.Tasks;

namespace welretec.Services.Auth;

/// <summary>
/// 단계별 실패를 감싸는 예외. 실패한 단계명과 선행 단계의 원인을 함께 싣는다.
/// </summary>
public sealed class SessionStepException : Exception
{
    public string Step { get; }

    public Exception FirstError { get; }

    /// <summary>
    /// When inner is null, the message only says where the restore stopped, with no cause text.
    /// </summary>
    public SessionStepException(string step, Exception inner, Exception firstError)
        : base(inner is null ? $"session restore stopped at {step}" : $"session restore failed at {step}: {inner.Message}", inner)
    {
        Step = step;
        FirstError = firstError;
    }

    /// <returns>단계별 원인을 자기 단계명으로 포장한다. 이미 포장된 예외는 그대로 통과한다.</returns>
    public static async Task<T> Wrap<T>(string step, Exception firstError, Func<Task<T>> action)
    {
        try
        {
            // The await sits inside the try, so a synchronous throw from action is wrapped as well
            // as a faulted task. The filter passes SessionStepException through, so nested Wrap
            // calls keep the innermost step's name.
            return await action();
        }
        catch (Exception e) when (e is not SessionStepException)
        {
            // OperationCanceledException 도 포장 대상이다 — 타임아웃 원인의 추적이 끊어지지 않도록.
            throw new SessionStepException(step, e, firstError);
        }
    }

    /// <returns>값 없는 단계 버전 — <see cref="Wrap{T}(string, Exception, Func{Task{T}})"/> 와 같은 규칙으로 포장한다.</returns>
    public static Task Wrap(string step, Exception firstError, Func<Task> action) =>
        Wrap<bool>(step, firstError, async () =>
        {
            // The bool is discarded; it only lets the value-less step reuse the same catch rule.
            await action();
            return true;
        });
}
