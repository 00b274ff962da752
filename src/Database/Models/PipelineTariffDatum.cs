/*
 * Maps pipeline_tariff_data rows, each a rate for one tariff, one season and one from/to zone
 * pair. The season is stored as month and day numbers with no year.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("pipeline_tariff_data")]
public class PipelineTariffDatum
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("tariff_id")]
    public int TariffId { get; set; }

    /// <summary>
    /// Month and day are separate ints with no check here that they form a real date, and nothing
    /// requires the start to fall before the end, so a pair such as 11/1 to 3/31 can be stored.
    /// </summary>
    [Column("season_start_month")]
    public int SeasonStartMonth { get; set; }

    [Column("season_start_day")]
    public int SeasonStartDay { get; set; }

    [Column("season_end_month")]
    public int SeasonEndMonth { get; set; }

    [Column("season_end_day")]
    public int SeasonEndDay { get; set; }

    [Column("zone_from_id")]
    public int ZoneFromId { get; set; }

    [Column("zone_to_id")]
    public int ZoneToId { get; set; }

    [Column("rate")]
    public double? Rate { get; set; }
}
