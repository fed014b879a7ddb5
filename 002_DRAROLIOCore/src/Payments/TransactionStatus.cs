/*
 * Lists five transaction outcomes with Spanish names, numbered from zero.
 */
namespace DRAROLIO.Core.Payments
{
    public enum TransactionStatus
    {
        Aprobada,
        Pendiente,
        Rechazada,
        Fallida,
        Duplicada
    }
}
