namespace GeoCampus
{
    public class Resource : global::_Microsoft.Android.Resource.Designer.ResourceConstant { }
}
