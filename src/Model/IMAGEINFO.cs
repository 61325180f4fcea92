namespace QuariVio.Model
{
    /// <summary>
    /// A barcode region of the IMAGEINFO table, in full-frame pixels.
    /// </summary>
    public class IMAGEINFO
    {
        public int x { get; set; }
        public int y { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }
}
