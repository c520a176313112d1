#pragma warning disable 1591

namespace CYMEVIK
{
	
	
	/// <summary>Внешний класс ресурсов Android, содержит вложенные классы, представляющие все ресурсы проекта.</summary>
	public partial class Resource : global::_Microsoft.Android.Resource.Designer.ResourceConstant
	{
		
		public Resource() : 
				base()
		{
		}
	}
}
#pragma warning restore 1591
