/*
 * Two-state outcome of an operation: either Success or Fail.
 */
namespace RenbeLor.KioskApp.Models
{
    public enum OperationResultTypes
    {
        Success,
        Fail
    }
}
