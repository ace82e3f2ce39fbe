/*
 * Creates one shared ResourceManager on first use and returns localized strings looked up by name.
 */
using System.Resources;

namespace Autodesk.AutoCAD.Underlay
{
	internal class LocalResources
	{
		private static ResourceManager rm_;
		
		public static string GetString(string name)
		{
			if (rm_ == null)
			{
				rm_ = new ResourceManager(typeof(LocalResources));
			}
			
			return rm_.GetString(name);
		}
	}
}
