// Stand-in for the build-generated _Microsoft.Android.Resource.Designer.ResourceConstant: ids are plain numbers.
namespace _Microsoft.Android.Resource.Designer;

public class ResourceConstant
{
    public class Mipmap
    {
        public const int icon = 0x7f0d0000;
    }
}
