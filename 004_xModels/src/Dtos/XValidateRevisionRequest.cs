/*
 * Request carrying one revision string, which data-annotation validation requires.
 */
using System.ComponentModel.DataAnnotations;

namespace xModels.Dtos
{
    public class XValidateRevisionRequest
    {
        [Required]
        public string Revision { get; set; }
    }
}
