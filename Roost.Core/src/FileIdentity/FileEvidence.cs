namespace Roost.Core.FileIdentity;

/// <summary>
/// Represents observed file evidence separately from the absence of that evidence.
/// </summary>
/// <remarks>
/// Unavailable, unsupported, and failed evidence have no value. Never use a present empty value
/// as a sentinel for an unavailable fact.
/// </remarks>
public sealed record FileEvidence<T>
{
    private readonly T? _value;
    private readonly FileEvidenceState _state;
    private readonly string? _detail;
    private readonly int? _nativeErrorCode;

    private FileEvidence(
        FileEvidenceState state,
        T? value,
        string? detail,
        int? nativeErrorCode)
    {
        _state = state;
        _value = value;
        // Blank or whitespace detail is stored as null, and surrounding whitespace is trimmed, so
        // callers only need to test Detail for null rather than also checking for empty text.
        _detail = string.IsNullOrWhiteSpace(detail) ? null : detail.Trim();
        _nativeErrorCode = nativeErrorCode;
    }

    /// <summary>Gets whether this value was observed, unavailable, unsupported, or failed.</summary>
    public FileEvidenceState State => _state;

    /// <summary>Gets secret-free diagnostic context. The value may be null.</summary>
    public string? Detail => _detail;

    /// <summary>Gets an OS native error code only when it adds diagnostic value.</summary>
    public int? NativeErrorCode => _nativeErrorCode;

    /// <summary>Gets whether a positively observed value exists.</summary>
    public bool IsPresent => State == FileEvidenceState.Present;

    /// <summary>Creates present evidence from a non-null value.</summary>
    public static FileEvidence<T> Present(T value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Whitespace-only strings are rejected so an empty value can never be mistaken for a real
        // observation; only string evidence is checked this way.
        if (value is string textValue && string.IsNullOrWhiteSpace(textValue))
            throw new ArgumentException("Present string evidence cannot be empty.", nameof(value));

        // Present evidence never carries detail or a native error code; those belong only to the
        // absent states.
        return new FileEvidence<T>(FileEvidenceState.Present, value, null, null);
    }

    /// <summary>Creates unavailable evidence that has no value.</summary>
    public static FileEvidence<T> Unavailable(
        string? detail = null,
        int? nativeErrorCode = null)
    {
        return new FileEvidence<T>(FileEvidenceState.Unavailable, default, detail, nativeErrorCode);
    }

    /// <summary>Creates unsupported evidence that has no value.</summary>
    public static FileEvidence<T> Unsupported(
        string? detail = null,
        int? nativeErrorCode = null)
    {
        return new FileEvidence<T>(FileEvidenceState.Unsupported, default, detail, nativeErrorCode);
    }

    /// <summary>Creates failed evidence that has no value and requires diagnostic text.</summary>
    public static FileEvidence<T> Failed(
        string detail,
        int? nativeErrorCode = null)
    {
        // Failed evidence must explain itself, unlike Unavailable and Unsupported, where detail is
        // optional.
        ArgumentException.ThrowIfNullOrWhiteSpace(detail);
        return new FileEvidence<T>(FileEvidenceState.Failed, default, detail, nativeErrorCode);
    }

    /// <summary>Attempts to read the observed value without losing state information.</summary>
    public bool TryGetValue([System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out T value)
    {
        // The stored value is handed out even when not present; for absent states it is
        // default(T), so the returned bool must be checked.
        value = _value;
        return IsPresent;
    }

    /// <summary>Returns the observed value, or throws when the evidence is stateful.</summary>
    public T RequireValue()
    {
        if (!IsPresent)
            throw new InvalidOperationException($"Evidence is {State}, not present.");

        // The null-forgiving operator holds because Present is the only path that stores a value,
        // and it rejects null.
        return _value!;
    }
}
