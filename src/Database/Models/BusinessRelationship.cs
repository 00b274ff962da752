using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

/// <summary>
/// Relationship of a counterparty to the company: 1 is an internal entity, 2 a producer.
/// </summary>
[Table("business_relationship")]
public class BusinessRelationship
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("name", TypeName = "citext")]
    public string? Name { get; set; }
}
