/*
 * Empty base type with only a parameterless constructor.
 */
namespace Peltalix
{
    public class BaseData
    {
        public BaseData()
        {

        }
    }
}
