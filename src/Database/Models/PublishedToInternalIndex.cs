/*
 * Maps published_to_internal_index rows, each pairing a published index id with an internal index
 * id; both are plain ids with no navigations.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("published_to_internal_index")]
public class PublishedToInternalIndex
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("published_index_id")]
    public int PublishedIndexId { get; set; }

    [Column("internal_index_id")]
    public int InternalIndexId { get; set; }
}
