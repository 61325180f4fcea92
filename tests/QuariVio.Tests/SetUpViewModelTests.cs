/*
 * Tests for SetUpViewModel and DbHelperSQL that run against a local TDS server started once for
 * the class. The first test writes app settings into the running config file and restores its text
 * afterwards. The second inserts two IMAGEINFO rows, then checks that a new view model reads the
 * config values and fills DgScanMain. The third checks that a failed query raises SqlException.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using System.Xml;
using GARVOZA.DBUtility;
using QuariVio.ViewModel;
using SqlServer;
using Xunit;

namespace QuariVio.Tests
{
    public class SetUpViewModelTests
    {
        // The SQL Server stand-in that the App.config's ConnectionString points at.
        static SetUpViewModelTests()
        {
            // A static constructor runs once, before the class is first used, so the server is
            // listening on port 14331 before any test reaches the database.
            TdsServer.Start(14331, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuariVio.sql"));
        }

        [Fact]
        public void SetSettingUpdatesAnExistingKeyAndAddsAnAbsentOne()
        {
            string configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            // The file text is kept here because SetSetting rewrites this file.
            string original = File.ReadAllText(configFile);
            try
            {
                SetUpViewModel.SetSetting("ImagePath", @"D:\Images");
                SetUpViewModel.SetSetting("NewKey", "1");

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(configFile);
                Assert.Equal(@"D:\Images", xmlDoc.SelectSingleNode("//appSettings/add[@key='ImagePath']/@value").Value);
                Assert.Equal("1", xmlDoc.SelectSingleNode("//appSettings/add[@key='NewKey']/@value").Value);
                // Checks that the update replaced the existing entry instead of adding a second
                // one with the same key.
                Assert.Single(xmlDoc.SelectNodes("//appSettings/add[@key='ImagePath']"));
            }
            finally
            {
                // Restoring the file in finally keeps later tests on the original settings even
                // when an assertion fails.
                File.WriteAllText(configFile, original);
            }
        }

        [Fact]
        public void SetUpScreenShowsTheConfigAndListsTheRegions()
        {
            Assert.Equal(1, DbHelperSQL.ExecuteSql("INSERT INTO IMAGEINFO (x, y, width, height) VALUES (@x, @y, @width, @height)",
                new SqlParameter("@x", "10"), new SqlParameter("@y", "20"), new SqlParameter("@width", "300"), new SqlParameter("@height", "40")));
            DbHelperSQL.ExecuteSql("INSERT INTO IMAGEINFO (x, y, width, height) VALUES (@x, @y, @width, @height)",
                new SqlParameter("@x", "2400"), new SqlParameter("@y", "0"), new SqlParameter("@width", "100"), new SqlParameter("@height", "50"));

            SetUpViewModel viewModel = new SetUpViewModel();

            Assert.Equal("192.168.2.11", viewModel.VideoIP1);
            Assert.Equal("192.168.3.13", viewModel.VideoIP2);
            Assert.Equal("ImageList", viewModel.ImagePath);
            // Polls for up to 10000 ms, since the grid may be filled after the constructor
            // returns. A count of 2 is reached only if IMAGEINFO holds no other rows.
            Assert.True(SpinWait.SpinUntil(() => viewModel.DgScanMain.Count == 2, 10000));
            Assert.Equal(new[] { 10, 20, 300, 40 }, new[] { viewModel.DgScanMain[0].x, viewModel.DgScanMain[0].y, viewModel.DgScanMain[0].width, viewModel.DgScanMain[0].height });
            Assert.Equal(new[] { 2400, 0, 100, 50 }, new[] { viewModel.DgScanMain[1].x, viewModel.DgScanMain[1].y, viewModel.DgScanMain[1].width, viewModel.DgScanMain[1].height });
        }

        [Fact]
        public void QueryOnAMissingTableThrowsSqlException()
        {
            // Query must let the SqlException propagate for this test to pass.
            Assert.Throws<SqlException>(() => DbHelperSQL.Query("select * from NO_SUCH_TABLE"));
        }
    }
}
