/*
 * Metadata for an uploaded file. Data-annotation validation requires author, name, path and upload
 * time, and limits name, path and both thumbnail fields to 255 characters.
 */
using System;
using System.ComponentModel.DataAnnotations;
using xCommons.Constants;
using xModels.Base;

namespace xModels.Dtos
{
    public class XFileDto : XBaseDto
    {
        [Required]
        public string AuthorId { get; set; }

        public XFileType Type { get; set; }

        [Required]
        [StringLength(255)]
        public string Name { get; set; }

        [StringLength(255)]
        public string Thumb { get; set; }

        [Required]
        [StringLength(255)]
        public string Path { get; set; }

        [StringLength(255)]
        public string ThumbPath { get; set; }

        [Required]
        public DateTime UploadedOn { get; set; }
    }
}
