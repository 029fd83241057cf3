// Stands in for ServiceStack.DataAnnotations (ServiceStack.OrmLite, not served): the column attributes MoneyTransaction uses.
using System;

namespace ServiceStack.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Property)]
    public class AutoIncrementAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreAttribute : Attribute { }
}
