using System;
using System.IO;
using System.Xml;
using QuariVio.ViewModel;
using Xunit;

namespace QuariVio.Tests
{
    public class SetUpViewModelTests
    {
        [Fact]
        public void SetSettingUpdatesAnExistingKeyAndAddsAnAbsentOne()
        {
            string configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            string original = File.ReadAllText(configFile);
            try
            {
                SetUpViewModel.SetSetting("ImagePath", @"D:\Images");
                SetUpViewModel.SetSetting("NewKey", "1");

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(configFile);
                Assert.Equal(@"D:\Images", xmlDoc.SelectSingleNode("//appSettings/add[@key='ImagePath']/@value").Value);
                Assert.Equal("1", xmlDoc.SelectSingleNode("//appSettings/add[@key='NewKey']/@value").Value);
                Assert.Single(xmlDoc.SelectNodes("//appSettings/add[@key='ImagePath']"));
            }
            finally
            {
                File.WriteAllText(configFile, original);
            }
        }
    }
}
