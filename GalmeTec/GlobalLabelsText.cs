// Label texts of the instance selector: the value of its "New Instance +" item (LoadInstances gives it "0").
namespace GalmeTec
{
    public static class GlobalLabelsText
    {
        public static string GetNewInstanceText()
        {
            return "0";
        }
    }
}
