/*
 * Edits the two camera IPs, the image folder and the IMAGEINFO region list shown in a grid.
 * Settings are read from appSettings when the view model is built and held in memory until
 * ButtonSave writes each key into the application's config file and calls App.Restart. The static
 * GetSetting and SetSetting are also used by MianWindowViewModel.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using QuariVio.Commons;
using QuariVio.Model;
using System.Threading.Tasks;
using System.Data;
using System.Xml;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;


namespace QuariVio.ViewModel
{
    public class SetUpViewModel : INotifyPropertyChanged
    {

        /// <summary>
        /// Read once when the view model is constructed. GetSetting returns null for a key that is
        /// not present.
        /// </summary>
        private string _videoIP1 = GetSetting("VideoIP1");

        private string _videoIP2 = GetSetting("VideoIP2");
        private string _imagePath = GetSetting("ImagePath");


        public string VideoIP1
        {
            get => _videoIP1;
            set
            {
                if (_videoIP1 != value)
                {
                    _videoIP1 = value;
                    OnPropertyChanged(nameof(VideoIP1));
                }
            }
        }

        public string VideoIP2
        {
            get => _videoIP2;
            set
            {
                if (_videoIP2 != value)
                {
                    _videoIP2 = value;
                    OnPropertyChanged(nameof(VideoIP2));
                }
            }
        }


        private ObservableCollection<IMAGEINFO> _dgScanMain = new ObservableCollection<IMAGEINFO>();
        public ObservableCollection<IMAGEINFO> DgScanMain
        {
            get => _dgScanMain;
            set
            {
                if (_dgScanMain != value)
                {
                    _dgScanMain = value;
                    OnPropertyChanged(nameof(DgScanMain));
                }
            }
        }

        private IMAGEINFO _selectedItem;
        public IMAGEINFO SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                _selectedItem = value;
                OnPropertyChanged(nameof(SelectedItem));
            }
        }

        /// <summary>
        /// Returns before the grid is filled, because the query runs on a pool thread.
        /// </summary>
        public SetUpViewModel()
        {
            LoadScanMain();

        }

        private void LoadScanMain()
        {
            // The whole collection is replaced in one assignment, which raises DgScanMain's change
            // notification.
            Task.Run(() =>
            {
                DataView imageInfo = GARVOZA.DBUtility.DbHelperSQL.Query("select * from IMAGEINFO").Tables[0].DefaultView;
                DgScanMain = Common.ConvertDataViewToObservableCollection<IMAGEINFO>(imageInfo);
            });
        }





        public string ImagePath
        {
            get => _imagePath;
            set
            {
                if (_imagePath != value)
                {
                    _imagePath = value;
                    OnPropertyChanged(nameof(ImagePath));
                }
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        private ICommand buttonQuitCommand;
        /// <summary>
        /// Despite its name, this command runs ButtonSave.
        /// </summary>
        public ICommand ButtonQuitCommand => buttonQuitCommand ?? (buttonQuitCommand = new RelayCommand(ButtonSave));

        /// <summary>
        /// Keys are written in order. If one throws, later keys are skipped, no restart happens and
        /// the error is shown.
        /// </summary>
        private void ButtonSave()
        {
            try
            {
                SetSetting("VideoIP1", VideoIP1);
                SetSetting("VideoIP2", VideoIP2);
                SetSetting("ImagePath", ImagePath);

                // ConfigurationManager caches appSettings. Values written by SetSetting therefore
                // reach GetSetting only in a new process.
                App.Restart();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("保存失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads the config file as XML, updates the value of the add element with the matching
        /// key, or appends a new one. It then saves the file. If no appSettings node exists,
        /// nothing is written and no error is raised.
        /// </summary>
        public static void SetSetting(string key, string value)
        {
            // 获取配置文件路径
            string configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(configFile);
            // 查找appSettings节点
            XmlNode appSettingsNode = xmlDoc.SelectSingleNode("//appSettings");
            if (appSettingsNode != null)
            {
                // 查找指定key的节点
                XmlNode keyNode = appSettingsNode.SelectSingleNode($"add[@key='{key}']");
                if (keyNode != null)
                {
                    // 更新value属性
                    keyNode.Attributes["value"].Value = value;
                }
                else
                {
                    // 创建新的节点
                    XmlElement newNode = xmlDoc.CreateElement("add");
                    newNode.SetAttribute("key", key);
                    newNode.SetAttribute("value", value);
                    appSettingsNode.AppendChild(newNode);
                }
                // 保存更改
                xmlDoc.Save(configFile);
            }
        }
        public static string GetSetting(string key)
        {
            // Reads the cached appSettings, so it does not see SetSetting writes made in the same
            // run.
            return ConfigurationManager.AppSettings[key];
        }
    }

}
