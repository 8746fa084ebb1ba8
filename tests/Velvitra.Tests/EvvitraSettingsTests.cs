/*
 * Checks how Evvitra turns Evvitra.ini into GlobalSettings and its ScanServiceSettings, and how it
 * prepares connection strings and SQL command templates. WriteIni makes Evvitra read the file
 * again, so Settings reflects the text just written.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Velvitra.Evvitra;
using Xunit;
using EvvitraUtils = Velvitra.Evvitra.Utils;

namespace Velvitra.Tests
{
    [Collection("Evvitra")]
    public class EvvitraSettingsTests
    {
        [Fact]
        public void SettingsAreReadFromTheIni()
        {
            // Section OhneQuelle has no SourceDir, and the test expects only section A as a
            // service, hence Single.
            EvvitraSetup.WriteIni("[global]\nFileSizeCheckTime=250\n\n[A]\nSourceDir=/x/src\nDestDir=X:\\Akten\nFileTypes=pdf .TIF\n" +
                "FileTypesWithInfo=pdf\nOcrFileTypes=pdf tif\nUseXST=1\nNoInbox=1\nJahresOrdner=1\nOcrSplitOnEmptyWhitePages=2\nOcrMinWhiteLevelPercent=98.5\n" +
                "PathReplacePrefix0=X:\nPathReplaceBy0=/mnt/x\nXmlNameSpace=a=urn:a; b=urn:b;kaputt\nXPathVar_Az=string(/a:Akte/a:Az)\n" +
                "SqlCommand1=update A set B=1\nSqlCommand2=update C set D=%Az%\nDatabase=Initial Catalog=ANDERE\n\n" +
                "[OhneQuelle]\nDestDir=/y\nFileTypes=pdf\n");

            GlobalSettings g = EvvitraUtils.Settings;
            ScanServiceSettings s = g.Services.Single();
            // The global section lacks DontExitOnSourceDirError, so ExitOnSourceDirError stays
            // true; FileSizeCheckTime becomes SleepTime.
            Assert.True(g.ExitOnSourceDirError);
            Assert.Equal(250, g.SleepTime);
            Assert.Equal("A", s.Name);
            // Extensions keep their case and gain a leading dot, while ExtsWithInfo and
            // OcrExtensions are upper-cased.
            Assert.Equal(new[] { ".pdf", ".TIF" }, s.Extensions);
            Assert.Equal(new[] { ".PDF" }, s.ExtsWithInfo);
            Assert.Equal(new[] { ".PDF", ".TIF" }, s.OcrExtensions);
            Assert.False(s.UseImageOnly);
            Assert.False(s.Inbox);
            Assert.True(s.JahresOrdner);
            Assert.Equal((2, 98.5), (s.OcrSplitOnEmptyWhitePages, s.OcrMinWhiteLevelPercent));
            // Prefix X: becomes /mnt/x, and the rest is joined with Path.Combine; a path without
            // the prefix stays unchanged.
            Assert.Equal(Path.Combine("/mnt/x", "Akten"), s.TransformPath("X:\\Akten"));
            Assert.Equal("/elsewhere", s.TransformPath("/elsewhere"));
            // Pairs are split at ';' with spaces trimmed, and "kaputt", which has no '=', is
            // dropped.
            Assert.Equal(new Dictionary<string, string> { ["a"] = "urn:a", ["b"] = "urn:b" }, s.XmlNamespaces);
            Assert.Equal("string(/a:Akte/a:Az)", s.XPathVars["Az"].Expression);
            Assert.Equal(new[] { "update A set B=1", "update C set D=%Az%" }, s.SqlCommands);
            // A Database value with its own Initial Catalog is kept, and the user and password
            // parts are appended.
            Assert.StartsWith("Initial Catalog=ANDERE;User=sysadm;Password=<db-password>;", s.Database);
        }

        [Fact]
        public void ConnectionStringsAndCommandsArePrepared()
        {
            // A bare name becomes the catalog, with the default user, password and isolation
            // level. A given user is kept, and the space after ';' is removed.
            Assert.StartsWith("Initial Catalog=RALMEVO;User=sysadm;Password=<db-password>;IsolationLevel=RL;", EvvitraUtils.PrepareConnString("RALMEVO"));
            Assert.StartsWith("Initial Catalog=X;User=me;Password=<db-password>;", EvvitraUtils.PrepareConnString("Initial Catalog=X; User=me"));

            var vars = new Dictionary<string, object> { ["Az"] = "123/24", ["HNR"] = 7 };
            // Known %name% placeholders are filled, and unknown %Fehlt% becomes empty. The
            // $NextIndex(T, ID)$ marker is left for FindNextIndex, which finds table T and column
            // ID, and for ReplaceNextIndex, which puts 5 in its place.
            string strCmd = CmdParser.ReplaceVars(vars, "insert into T (ID, AZ, HNR, X) values ($NextIndex(T, ID)$, '%Az%', %HNR%, '%Fehlt%')");
            CmdParser.FindNextIndex(strCmd, out string strTable, out string strColumn);
            Assert.Equal(("T", "ID"), (strTable, strColumn));
            Assert.Equal("insert into T (ID, AZ, HNR, X) values (5, '123/24', 7, '')", CmdParser.ReplaceNextIndex(strCmd, 5));
        }
    }
}
