/*
 * Declares an empty internal class whose only member is a constructor.
 */
using RepCommon;
using RepMetier;
using ralrifen_Systeme;
using LoadResources;
using extr = ExtractionWindow;

namespace ExtractionWindow
{
	internal class FrontEndFilterComponent
	{
		public FrontEndFilterComponent()
		{
		}
	}
}
