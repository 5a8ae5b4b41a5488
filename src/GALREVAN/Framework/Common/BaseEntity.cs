/*
 * Audit timestamps for entities, with extensions that stamp them in UTC: InitCreate sets both from
 * one reading, so a new row's modified time equals its created time, and InitUpdate moves only the
 * modified time.
 */
using System;

namespace GALREVAN.Framework.Common
{
    public abstract class BaseEntity
    {
        public DateTime? CreatedOnDate { get; set; }

        public DateTime? LastModifiedOnDate { get; set; }
    }

    public static class BaseEntityExtensions
    {
        public static T InitCreate<T>(this T entity) where T : BaseEntity
        {
            entity.CreatedOnDate = DateTime.UtcNow;
            entity.LastModifiedOnDate = entity.CreatedOnDate;
            return entity;
        }

        public static T InitUpdate<T>(this T entity) where T : BaseEntity
        {
            entity.LastModifiedOnDate = DateTime.UtcNow;
            return entity;
        }
    }
}
