namespace AlroMex.Exceptions;

/// <summary>
/// Error de validacion de un modelo o definicion que no puede exportarse.
/// </summary>
public class ValidationException : Exception
{
    public ValidationException(string message) : base(message)
    {
    }
}
