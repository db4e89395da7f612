/*
 * Holds the outcome of an ACL script: a public flag plus users and groups to grant or deny, each
 * paired with an int.
 */
using System.Collections.Generic;
using RallaRen.Search.Security.Interfaces;

namespace DorbeRex.Search.Common
{
  public class AclScriptResult
  {
    /// <summary>
    /// Starts all four lists empty, so they are non-null until a setter replaces them.
    /// </summary>
    public AclScriptResult()
    {
      GrantTargetUsers = new List<(IUser, int)>();
      DenyTargetUsers = new List<(IUser, int)>();
      GrantTargetGroups = new List<(IGroup, int)>();
      DenyTargetGroups = new List<(IGroup, int)>();
    }
    
    public bool IsPublic { get; set; }
    public List<(IUser, int)> GrantTargetUsers { get; set; }
    public List<(IUser, int)> DenyTargetUsers { get; set; }
    public List<(IGroup, int)> GrantTargetGroups { get; set; }
    public List<(IGroup, int)> DenyTargetGroups { get; set; }
  }
}
