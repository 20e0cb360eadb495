namespace AlmeRia;

/// <summary>
/// A refusal from the control server, carrying its error code.
/// </summary>
internal sealed class ApiFailure(string code) : Exception("Сервер управления отказал: " + code)
{
    public string Code { get; } = code;
}
