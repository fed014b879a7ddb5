/*
 * Lists comparison kinds: five relational ones, then four relative to the present.
 */
namespace DRAROLIO.Core.Web.Mvc.Attributes.Validation
{
    public enum CompareType
    {
        Equals,
        GreaterThan,
        LessThan,
        GreaterOrEqualsThan,
        LessOrEqualsThan,
        Future,
        FutureExclusive,
        Past,
        PastOrEquals
    }
}
