/*
 * Maps security_action rows to a uniquely named action and a flag marking view actions.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("security_action")]
[Index("Name", Name = "uk_security_action", IsUnique = true)]
public class SecurityAction
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("name", TypeName = "citext")]
    public string Name { get; set; } = null!;

    [Column("is_view")]
    public bool IsView { get; set; }
}
