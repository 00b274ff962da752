/*
 * Maps market_index_alias rows, each giving another case-insensitive name for the index whose id
 * is IndexId, tagged with an alias type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("market_index_alias")]
public class MarketIndexAlias
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("index_alias", TypeName = "citext")]
    public string IndexAlias { get; set; } = null!;

    [Column("index_id")]
    public int IndexId { get; set; }

    /// <summary>
    /// Holds MarketIndexAliasTypeId values such as Cmeoptsprdt (1).
    /// </summary>
    [Column("index_alias_type_id")]
    public int IndexAliasTypeId { get; set; }
}
