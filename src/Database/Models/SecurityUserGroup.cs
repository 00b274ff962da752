/*
 * Maps security_user_group rows, each putting one user in one security group.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("security_user_group")]
[Index("UserId", "SecurityGroupId", Name = "uk_security_user_group", IsUnique = true)]
public class SecurityUserGroup
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    /// <summary>
    /// Plain user id with no navigation.
    /// </summary>
    [Column("user_id")]
    public int UserId { get; set; }

    [Column("security_group_id")]
    public int SecurityGroupId { get; set; }

    [ForeignKey("SecurityGroupId")]
    [InverseProperty("SecurityUserGroups")]
    public virtual SecurityGroup SecurityGroup { get; set; } = null!;
}
