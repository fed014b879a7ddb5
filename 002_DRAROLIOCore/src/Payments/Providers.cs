/*
 * Lists five payment providers, numbered from zero in order.
 */
namespace DRAROLIO.Core.Payments
{
    public enum Providers
    {
        P2P,
        AligNet,
        IVR,
        ZONAPAGOS,
        GreenPay
    }
}
