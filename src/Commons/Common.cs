using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace QuariVio.Commons
{
    public static class Common
    {
        /// <summary>
        /// One new T per row; each public property is set from the column of the same name,
        /// converted to the property's type. A DBNull cell leaves the property at its default.
        /// </summary>
        public static ObservableCollection<T> ConvertDataViewToObservableCollection<T>(DataView dataView) where T : new()
        {
            ObservableCollection<T> list = new ObservableCollection<T>();
            foreach (DataRowView row in dataView)
            {
                T item = new T();
                foreach (var property in typeof(T).GetProperties())
                {
                    if (dataView.Table.Columns.Contains(property.Name) && row[property.Name] != DBNull.Value)
                    {
                        property.SetValue(item, Convert.ChangeType(row[property.Name], property.PropertyType));
                    }
                }
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// A frozen copy of the bitmap, made through an in-memory BMP, so it no longer depends on
        /// the bitmap's buffer and can be used from any thread.
        /// </summary>
        public static BitmapSource BitmapToBitmapSource2(Bitmap bitmap)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                bitmap.Save(ms, ImageFormat.Bmp);
                ms.Position = 0;
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = ms;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
    }
}
