/*
 * Records a job service's admin URL and its last heartbeat time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace DorbeRex.Search.DataAccess
{
    public class JobServiceItem : ItemBase
    {
        public string AdminUrl { get; set; }
        public DateTime HeartBeat { get; set; }
    }
}
