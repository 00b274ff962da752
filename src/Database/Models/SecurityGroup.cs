/*
 * Maps security_group rows to a named group owning its permissions and its user memberships.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("security_group")]
public class SecurityGroup
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("name", TypeName = "citext")]
    public string? Name { get; set; }

    /// <summary>
    /// Both collections are inverse ends of SecurityGroupPermission.SecurityGroup and
    /// SecurityUserGroup.SecurityGroup and start as empty lists.
    /// </summary>
    [InverseProperty("SecurityGroup")]
    public virtual ICollection<SecurityGroupPermission> SecurityGroupPermissions { get; set; } = new List<SecurityGroupPermission>();

    [InverseProperty("SecurityGroup")]
    public virtual ICollection<SecurityUserGroup> SecurityUserGroups { get; set; } = new List<SecurityUserGroup>();
}
