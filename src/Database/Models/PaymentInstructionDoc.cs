/*
 * Maps payment_instruction_doc rows, each a file attached to a payment instruction, keeping the
 * uploaded file name apart from the name it is stored under on disk.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("payment_instruction_doc")]
public class PaymentInstructionDoc
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("payment_instruction_id")]
    public int PaymentInstructionId { get; set; }

    [Column("file_name_original", TypeName = "citext")]
    public string? FileNameOriginal { get; set; }

    [Column("file_name_on_disk", TypeName = "citext")]
    public string? FileNameOnDisk { get; set; }
}
