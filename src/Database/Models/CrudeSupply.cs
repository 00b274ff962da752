/*
 * Maps a crude supply nomination by id and date; CrudeActual reaches it through SupplyNom and
 * CrudeNomination through SupplyNomId.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("crude_supply")]
public class CrudeSupply
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("date")]
    public DateOnly Date { get; set; }
}
