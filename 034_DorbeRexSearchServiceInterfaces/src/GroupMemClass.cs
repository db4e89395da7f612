/*
 * Per-group record of three id arrays, each filled independently.
 */
namespace DorbeRex.Search.Service.Interfaces {
    public class GroupMemClass {

        public string[] users;
        public string[] groups;
        public string[] unkMembers;

    }
}
