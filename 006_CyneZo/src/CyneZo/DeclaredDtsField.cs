/*
 * Holds a declared field's ID and name, plus a GID that stays empty unless the three-argument
 * constructor sets it.
 */
namespace CyneZo
{
	public class DeclaredDtsField
	{
		public int ID { get; private set; }
		public string Name { get; private set; } = "";
		public string GID { get; private set; } = "";

		public DeclaredDtsField(int id, string name)
		{
			Name = name;
			ID = id;
		}

		public DeclaredDtsField(int id, string name, string gID)
		{
			Name = name;
			ID = id;
			GID = gID;
		}
    }
}
