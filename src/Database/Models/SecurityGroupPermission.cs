/*
 * Maps security_group_permission rows: a group's grant on one security action, with separate flags
 * for allowed, view allowed and modify allowed.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("security_group_permission")]
[Index("SecurityGroupId", "SecurityActionId", Name = "uk_security_group_permission", IsUnique = true)]
public class SecurityGroupPermission
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("security_group_id")]
    public int SecurityGroupId { get; set; }

    [Column("security_action_id")]
    public int SecurityActionId { get; set; }

    [Column("is_allowed")]
    public bool IsAllowed { get; set; }

    [Column("is_view_allowed")]
    public bool IsViewAllowed { get; set; }

    [Column("is_modify_allowed")]
    public bool IsModifyAllowed { get; set; }

    [ForeignKey("SecurityGroupId")]
    [InverseProperty("SecurityGroupPermissions")]
    public virtual SecurityGroup SecurityGroup { get; set; } = null!;

    /// <summary>
    /// Has no InverseProperty, since SecurityAction declares no collection of permissions.
    /// </summary>
    [ForeignKey("SecurityActionId")]
    public virtual SecurityAction SecurityAction { get; set; } = null!;
}
