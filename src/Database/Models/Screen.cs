/*
 * Maps screen rows into a tree: a screen may have a parent screen, holds its child screens and may
 * point at a security action. It also carries display text, a path, a visibility flag and per-user
 * sort rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("screen")]
public class Screen
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("name", TypeName = "citext")]
    public string? Name { get; set; }

    [Column("description")]
    public string? Description { get; set; }

    [Column("keywords")]
    public string? Keywords { get; set; }

    [Column("path")]
    public string? Path { get; set; }

    [Column("is_visible")]
    public bool IsVisible { get; set; }

    [Column("parent_id")]
    public int? ParentId { get; set; }

    [Column("security_action_id")]
    public int? SecurityActionId { get; set; }

    /// <summary>
    /// Parent and InverseParent are the two ends of the self-reference on ParentId; a null ParentId
    /// makes a top-level screen.
    /// </summary>
    [ForeignKey("ParentId")]
    [InverseProperty("InverseParent")]
    public virtual Screen? Parent { get; set; }

    [InverseProperty("Parent")]
    public virtual ICollection<Screen> InverseParent { get; set; } = new List<Screen>();

    /// <summary>
    /// Optional; a null SecurityActionId leaves the screen with no action attached.
    /// </summary>
    [ForeignKey("SecurityActionId")]
    public virtual SecurityAction? SecurityAction { get; set; }

    [InverseProperty("Screen")]
    public virtual ICollection<UserScreenSort> UserScreenSorts { get; set; } = new List<UserScreenSort>();
}
