/*
 * A user-defined label; messages hold copies of it matched by ID.
 */
namespace DBoxMan.Core.Entities
{
    public class Tag : MarkedEntity
    {
        public int ID { get; set; }
        public string Name { get; set; }
    }
}
