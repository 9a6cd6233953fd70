/*
 * Holds a client's numeric id and channel text; ToString shows only the channel when the id is
 * negative, and otherwise "ID=…, HW=…".
 */
namespace ZalmeVan
{
    public class ActiveClient
    {
        public int Id { get; }
        public string Channel { get; }

        public ActiveClient(int id, string channel)
        {
            Id = id;
            Channel = channel;
        }

        public override string ToString()
        {
            return Id < 0 ? Channel : $"ID={Id}, HW={Channel}";
        }
    }
}
