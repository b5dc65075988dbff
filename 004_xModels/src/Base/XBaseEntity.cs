/*
 * Base entity shapes keyed by a generic Id and carrying a soft-delete Deleted flag, plus DTO
 * counterparts without validation attributes, closed over Guid, int and long keys.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace xModels.Base
{
    public abstract class XBaseEntity<T>
    {
        /// <summary>
        /// Key marks Id as the primary key for consumers that read data annotations.
        /// </summary>
        [Key]
        [Required]
        public T Id { get; set; }

        public bool Deleted { get; set; }
    }

    public abstract class XBaseEntityDto<TKey>
    {
        public TKey Id { get; set; }

        public bool Deleted { get; set; }
    }

    public class XBaseGuidIDEntity : XBaseEntity<Guid>
    {
    }

    public class XBaseGuidIDEntityDto : XBaseEntityDto<Guid>
    {
    }

    public abstract class XBaseIntIDEntity : XBaseEntity<int>
    {
    }

    public class XBaseIntIDEntityDto : XBaseEntityDto<int>
    {
    }

    public class XBaseLongIDEntity : XBaseEntity<long>
    {
    }

    public class XBaseLongIDEntityDto : XBaseEntityDto<long>
    {
    }
}
