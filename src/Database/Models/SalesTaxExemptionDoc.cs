/*
 * Maps sales_tax_exemption_doc rows, each a file attached to a sales tax exemption by
 * SalesTaxExemptionId, keeping the uploaded name apart from the on-disk name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("sales_tax_exemption_doc")]
public class SalesTaxExemptionDoc
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("sales_tax_exemption_id")]
    public int SalesTaxExemptionId { get; set; }

    [Column("file_name_original", TypeName = "citext")]
    public string? FileNameOriginal { get; set; }

    [Column("file_name_on_disk", TypeName = "citext")]
    public string? FileNameOnDisk { get; set; }
}
