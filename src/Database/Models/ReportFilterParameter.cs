/*
 * Maps report_filter_parameter rows: a named parameter of a report filter with a preview text, a
 * data source id and one or two values, exposed through IFilterParameter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Fast.Database.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("report_filter_parameter")]
public class ReportFilterParameter : IFilterParameter
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("name", TypeName = "citext")]
    public string Name { get; set; } = null!;

    [Column("filter_id")]
    public int FilterId { get; set; }

    [Column("preview")]
    public string Preview { get; set; } = null!;

    [Column("data_source_id")]
    public int DataSourceId { get; set; }

    [Column("value1")]
    public string Value1 { get; set; } = null!;

    /// <summary>
    /// Value1 is required and Value2 optional, so a parameter can carry one value with Value2 null.
    /// </summary>
    [Column("value2")]
    public string? Value2 { get; set; }
}
