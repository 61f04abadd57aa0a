/*
 * Holds a result's file name and type; both start null.
 */
namespace Ixritra.Voxi.Serialization
{
	public class ModelResult
	{
		public string fileName = null;
		public string resultType = null;

		public ModelResult ()
		{
		}
	}
}
