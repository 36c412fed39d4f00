/*
 * Holds an ID, a display name and a selection flag, all set by the constructor and writable
 * afterwards.
 */
namespace Fennotor.Sync.Tidsbanken.Settings
{
    public class Item
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public bool Selected { get; set; }

        public Item(int id, string name, bool selected)
        {
            ID = id;
            Name = name;
            Selected = selected;
        }
    }
}
