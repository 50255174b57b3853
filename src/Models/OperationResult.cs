namespace SwitchToolkit.Models;

/// <summary>
/// Outcome of a service call: Success and a message for the user, and for a success the path of
/// what was written, if any.
/// </summary>
public class OperationResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public string? OutputPath { get; init; }
    public Exception? Exception { get; init; }

    public static OperationResult Ok(string message) => new() { Success = true, Message = message };
    public static OperationResult Ok(string message, string outputPath) => new() { Success = true, Message = message, OutputPath = outputPath };
    public static OperationResult Fail(string message) => new() { Success = false, Message = message };
    public static OperationResult CreateSuccess(string message) => Ok(message);
    public static OperationResult CreateFailure(string message, Exception exception) => new() { Success = false, Message = message, Exception = exception };
}

/// <summary>
/// Outcome of a service call that also hands back data on success.
/// </summary>
public class OperationResult<T>
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public T? Data { get; init; }

    public static OperationResult<T> Ok(T data, string message) => new() { Success = true, Data = data, Message = message };
    public static OperationResult<T> Fail(string message) => new() { Success = false, Message = message };
}
