namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            Session.Load();
        }
    }
}
