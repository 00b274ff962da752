/*
 * Maps market_price rows, each one price for an index, market type, price date and contract month,
 * with who entered it and when.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("market_price")]
[Index("IndexId", "MarketTypeId", "PriceDate", "ContractMonth", Name = "uk_market_price", IsUnique = true)]
public class MarketPrice
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("index_id")]
    public int? IndexId { get; set; }

    /// <summary>
    /// 1 forward, 2 daily, 3 monthly.
    /// </summary>
    [Column("market_type_id")]
    public int MarketTypeId { get; set; }

    [Column("price_date")]
    public DateOnly PriceDate { get; set; }

    /// <summary>
    /// A full DateOnly is part of the unique key, so two different days in the same month count as
    /// different contract months and do not collide.
    /// </summary>
    [Column("contract_month")]
    public DateOnly ContractMonth { get; set; }

    [Column("publish_date")]
    public DateOnly? PublishDate { get; set; }

    [Column("price")]
    public double Price { get; set; }

    [Column("data_inputer_id")]
    public int DataInputerId { get; set; }

    [Column("data_input_time")]
    public DateTime DataInputTime { get; set; }
}
