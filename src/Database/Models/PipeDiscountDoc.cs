/*
 * Maps pipe_discount_doc rows, each a file attached to a pipeline_rate_discounted row, keeping the
 * uploaded file name apart from the name stored on disk.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("pipe_discount_doc")]
public class PipeDiscountDoc
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("pipeline_rate_discounted_id")]
    public int PipelineRateDiscountedId { get; set; }

    [Column("file_name_original", TypeName = "citext")]
    public string? FileNameOriginal { get; set; }

    [Column("file_name_on_disk", TypeName = "citext")]
    public string? FileNameOnDisk { get; set; }
}
