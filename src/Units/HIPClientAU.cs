/*
 * Wraps a platform ACUnit as an IUnit by copying its id and name at construction, so later changes
 * to that ACUnit are not seen. Status reports only the id, with the other ACState arguments null.
 */
using VideoOS.Platform.AccessControl.Elements;
using VideoOS.Platform.AccessControl.Plugin;


namespace DORTEFEN.Units
{
    internal class HIPClientAU : IUnit
    {
        private string _id;

        private string _name;

        public HIPClientAU(ACUnit unit)
        {
            _id = unit.Id;
            _name = unit.Name;
        }

        public string Id { get { return _id; } set { _id = value; } }
        public string Name { get { return _name; } set { _name = value; } }

        public ACState Status
        {
            get
            {
                return new ACState(_id, null, null, null);
            }
        }
    }
}
