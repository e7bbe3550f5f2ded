/*
 * Declares an empty class with no fields, methods or behaviour.
 */
namespace _2006_ToFLiDAR
{
    class JSD9200_810
    {
    }
}
