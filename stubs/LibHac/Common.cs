// Replaces LibHac's result type, Horizon, U8Span and UniqueRef: the members the app calls.
namespace LibHac
{
    /// <summary>Success, or a failure carrying its reason.</summary>
    public readonly struct Result
    {
        readonly string? _error;

        public Result(string error) => _error = error;

        public static Result Success => default;

        public bool IsSuccess() => _error == null;
        public bool IsFailure() => _error != null;

        public void ThrowIfFailure()
        {
            if (_error != null) throw new LibHacException(_error);
        }

        public override string ToString() => _error ?? "Success";
    }

    public class LibHacException : Exception
    {
        public LibHacException(string message) : base(message) { }
    }

    public class MissingKeyException : LibHacException
    {
        public MissingKeyException(string keyName) : base($"Missing key: {keyName}") { }
    }

    public class HorizonConfiguration { }

    /// <summary>Held by the app's services, never used by them.</summary>
    public class Horizon
    {
        public Horizon(HorizonConfiguration config) { }
    }
}

namespace LibHac.Common
{
    public readonly struct U8Span
    {
        readonly string _value;
        public U8Span(string value) => _value = value;
        public override string ToString() => _value;
    }

    public static class StringExtensions
    {
        public static U8Span ToU8Span(this string value) => new(value);
    }

    /// <summary>Owns one disposable object; Ref is the slot that OpenFile fills.</summary>
    public sealed class UniqueRef<T> : IDisposable where T : class, IDisposable
    {
        T? _value;
        UniqueRef<T> _self;

        public UniqueRef() => _self = this;

        public ref UniqueRef<T> Ref => ref _self;
        public T Get => _value ?? throw new InvalidOperationException("UniqueRef is empty");

        public void Reset(T? value)
        {
            _value?.Dispose();
            _value = value;
        }

        public T Release()
        {
            var value = Get;
            _value = null;
            return value;
        }

        public void Dispose() => Reset(null);
    }
}
