/*
 * Maps pipe_rate_doc rows, each a file attached to a pipeline tariff by PipelineTariffId, storing
 * the original upload name and the on-disk name separately.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("pipe_rate_doc")]
public class PipeRateDoc
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("pipeline_tariff_id")]
    public int PipelineTariffId { get; set; }

    [Column("file_name_original", TypeName = "citext")]
    public string? FileNameOriginal { get; set; }

    [Column("file_name_on_disk", TypeName = "citext")]
    public string? FileNameOnDisk { get; set; }
}
