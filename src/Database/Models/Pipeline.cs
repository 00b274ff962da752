/*
 * Maps pipeline rows to an optional name, an optional short name and the pipeline's product ids as
 * one comma-separated string, which no foreign key checks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("pipeline")]
public class Pipeline
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("name", TypeName = "citext")]
    public string? Name { get; set; }

    [Column("pipe_short", TypeName = "citext")]
    public string? PipeShort { get; set; }

    /// <summary>
    /// Comma-separated product ids.
    /// </summary>
    [Column("product_ids")]
    public string? ProductIds { get; set; }
}
