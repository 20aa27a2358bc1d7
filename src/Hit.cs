namespace ObleRio.SirrSkaneri
{
    /// <summary>
    /// One finding of a scan: where it is and the line with the secret masked.
    /// </summary>
    public class Hit
    {
        public string File;
        public string Rel;
        public int Line;
        public string Type;
        public string Risk;
        public string Snippet;
    }
}
