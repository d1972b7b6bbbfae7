/*
 * The message joins the type's short name and the id, as in "Coupon [42] not found"; the Guid
 * overload uses the Guid's default text.
 */
using System;

namespace Plugin.App.Exceptions
{
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(string id, Type type)
            : base($"{type.Name} [{id}] not found")
        {
        }

        public EntityNotFoundException(Guid id, Type type)
            : this(id.ToString(), type)
        {
        }
    }
}
