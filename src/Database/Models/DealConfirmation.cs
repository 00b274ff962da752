/*
 * Records a deal confirmation ticket by number and date, with two file names: the one kept in
 * TicketFile and the name the file has on disk. Nothing here keys it to Deal; TicketNum is a
 * citext column like Deal.TicketNum.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("deal_confirmation")]
public class DealConfirmation
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("ticket_num", TypeName = "citext")]
    public string? TicketNum { get; set; }

    [Column("ticket_date")]
    public DateOnly? TicketDate { get; set; }

    [Column("ticket_file", TypeName = "citext")]
    public string? TicketFile { get; set; }

    [Column("ticket_file_name_on_disk", TypeName = "citext")]
    public string? TicketFileNameOnDisk { get; set; }
}
