/*
 * Exception type carrying only a message, with no data of its own.
 */
namespace Oblatix.ManicTime.Shared
{
    public class OperationValidationException(string message) : Exception(message);
}
