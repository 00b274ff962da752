/*
 * Maps point rows to a name, an active flag, an optional pipeline id, comma-separated product ids
 * and two case-insensitive codes. PipelineId is a plain id with no Pipeline navigation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("point")]
public class Point
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("name", TypeName = "citext")]
    public string? Name { get; set; }

    [Column("is_active")]
    public bool IsActive { get; set; }

    [Column("pipeline_id")]
    public int? PipelineId { get; set; }

    /// <summary>
    /// Comma-separated product ids.
    /// </summary>
    [Column("product_ids")]
    public string? ProductIds { get; set; }

    /// <summary>
    /// Code and CommonCode are separate optional codes for the same point.
    /// </summary>
    [Column("code", TypeName = "citext")]
    public string? Code { get; set; }

    [Column("common_code", TypeName = "citext")]
    public string? CommonCode { get; set; }
}
