/*
 * Carries three test input values; the string starts empty rather than null.
 */
namespace JalnoNia._Common.Dto
{
    public class TestInputDto
    {
        public int TestParam1 { get; set; }
        public bool TestParam2 { get; set; }
        public string TestParam3 { get; set; } = string.Empty;
    }
}
