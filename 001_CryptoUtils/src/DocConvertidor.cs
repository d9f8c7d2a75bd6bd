/*
 * Converts a Word document to .docx by driving Word through Office interop and reports the outcome
 * as a status string. ConvertirDocx first calls GetOfficeVersion, which starts a hidden Word
 * instance only to read its version and then quits it. For Word 2007 the conversion is done
 * inline; any other result goes to ConvertirDocumento, which starts another instance. Both paths
 * open the input, run Convert, save in the XML document format to the output path, close the
 * document and quit Word. The nested BuscarOfficeConverter separately looks for Wordconv.exe in
 * the Office12 folder under Program Files.
 */
using System;
using System.IO;
using Microsoft.Office.Interop.Word;

namespace CryptoUtils
{
    public class DocConvertidor
    {
        public string ConvertirDocx(string pathIn, string pathOut)
        {
            string msg;
            // GetOfficeVersion returns null when Word cannot be started and a label such as "2003"
            // for other versions. Both cases go to ConvertirDocumento, whose exceptions are not
            // caught here.
            if (GetOfficeVersion()=="2007")
            {
                var wordApplication = new ApplicationClass();
                try
                {
                    // This is passed in the third Documents.Open position, which is ReadOnly, so
                    // the source file opens read-only.
                    object fileSave = true;
                    object format = WdSaveFormat.wdFormatXMLDocument;
                    object path = pathIn;
                    object savePath = pathOut;
                    object missing = System.Reflection.Missing.Value;
                    object saveChanges = WdSaveOptions.wdSaveChanges;
                    object originalFormat = WdOriginalFormat.wdWordDocument;
                    wordApplication.Visible = false;
                    var wordDocument = wordApplication.Documents.Open(ref path, ref missing, ref fileSave, ref missing, ref missing,
                        ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing);
                    // Convert upgrades the document to the current format so the SaveAs below can
                    // write it to pathOut as wdFormatXMLDocument, the .docx format.
                    wordDocument.Convert();
                    wordDocument.SaveAs(ref savePath, ref format, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, 
                        ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing);
                    wordDocument.Close(ref saveChanges, ref originalFormat, ref missing);
                    object missingValue = System.Reflection.Missing.Value;
                    wordApplication.Quit(ref missingValue, ref missingValue,  ref missing);
                    msg= "convertido";
                }
                catch
                {
                    // On any failure the hidden Word process is quit so it does not keep running.
                    // If Quit itself throws, a second message is returned, so no exception leaves
                    // ConvertirDocx on this path.
                    try
                    {
                        object missing = System.Reflection.Missing.Value;
                        object missingValue = System.Reflection.Missing.Value;
                        wordApplication.Quit(ref missingValue, ref missingValue, ref missing);
                        msg = "Error Word 2007";
                    }
                    catch
                    {
                        msg = "Error Fatal de Word 2007";
                    }
                }
            }
            else
            {
                msg= ConvertirDocumento(pathIn, pathOut);
            }
            return msg;
        }
        
        /// <summary>
        /// Maps the interop Version string to a release name: "12.0" gives "2007", while any
        /// unlisted value, including later ones such as "14.0", gives "Too Old!". The Word instance
        /// it starts is quit before returning. Any exception, for example when Word is not
        /// installed, yields null.
        /// </summary>
        private string GetOfficeVersion()
        {
            try
            {
                var appWord = new ApplicationClass();
                appWord.Visible = false;

                string versionDescription;

                switch (appWord.Version.ToString())
                {
                    case "7.0":
                        versionDescription = "95";
                        break;
                    case "8.0":
                        versionDescription = "97";
                        break;
                    case "9.0":
                        versionDescription = "2000";
                        break;
                    case "10.0":
                        versionDescription = "2002";
                        break;
                    case "11.0":
                        versionDescription = "2003";
                        break;
                    case "12.0":
                        versionDescription = "2007";
                        break;

                    default:
                        versionDescription = "Too Old!";
                        break;
                }
                object missing = System.Reflection.Missing.Value;
                object missingValue = System.Reflection.Missing.Value;

                appWord.Quit(ref missingValue, ref missingValue,  ref missing);
                return versionDescription;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Unlike the 2007 path, exceptions from Open, SaveAs, Close or Quit propagate to the
        /// caller. Only a failing Convert is ignored, so the save still runs.
        /// </summary>
        private  string ConvertirDocumento(string fileIn, string fileOut)
        {
            _Application oWord = new ApplicationClass();
            object format = WdSaveFormat.wdFormatXMLDocument;
            var fileInfo = new FileInfo(fileIn);
            // Word receives the absolute path built by FileInfo, so a relative fileIn is resolved
            // against this process's current directory.
            object lcFile = fileInfo.FullName;
            Documents docs = oWord.Documents;
            object copyRtf = Type.Missing;
            object confirmConvert = Type.Missing;
            object format1 = Type.Missing;
            _Document oDoc = docs.Open(ref lcFile, ref confirmConvert, ref format1, ref format1, ref format1,
                                       ref format1, ref format1, ref format1, ref format1, ref format1, ref format1,
                                       ref copyRtf, ref format1, ref format1, ref format1, ref format1);
            try
            {
                oDoc.Convert();
            }
            catch (Exception)
            {
            }
            // The same ref variables are reused here. confirmConvert now carries the XML document
            // format into the FileFormat position of SaveAs, and lcFile carries the output path.
            lcFile = fileOut;
            confirmConvert = format;
            copyRtf = Type.Missing;
            format1 = Type.Missing;
            oDoc.SaveAs(ref lcFile, ref confirmConvert, ref copyRtf, ref format1, ref format1, ref format1, ref format1,
                      ref format1, ref format1, ref format1, ref format1, ref format1, ref format1, ref format1,
                      ref format1, ref format1);
            // Close and Quit receive only Type.Missing, which leaves their options to Word's
            // defaults.
            object saveChanges = copyRtf;
            object originalFormat = copyRtf;
            format1 = copyRtf;
            oDoc.Close(ref saveChanges, ref originalFormat, ref format1);
            oDoc = null;
            saveChanges = copyRtf;
            originalFormat = copyRtf;
            format1 = copyRtf;
            oWord.Quit(ref saveChanges, ref originalFormat, ref format1);
            oWord = null;
            return "convertido";
        }
        /// <summary>
        /// Reports where the Word converter executable lives. It returns a full path when the file
        /// is found, the text "Falta instalar el parche" when the folder holds no such file, or
        /// null when the folder cannot be searched.
        /// </summary>
        public class BuscarOfficeConverter
        {
            public string EncontrarParche()
            {
                // Encontrar32 is consulted only when Encontrar64 returns null. That happens only
                // when its directory search throws, for example when the Office12 folder does not
                // exist.
                string licencia = Encontrar64() ?? Encontrar32();
                return licencia == null ? null : licencia != "Falta instalar el parche" ? licencia : ("Falta instalar el parche");
            }
            private string Encontrar64()
            {
                string programFile = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string file = null;
                try
                {
                    // TopDirectoryOnly limits the search to the Office12 folder itself. With one
                    // or more matches, the first returned path is used.
                    string[] drivers = Directory.GetFiles(programFile + "\\Microsoft Office\\Office12\\", "Wordconv.exe", SearchOption.TopDirectoryOnly);
                    if (drivers.Length == 0)
                        file = "Falta instalar el parche";
                    else
                        if (drivers.Length >= 1)
                            file = drivers[0];
                    return file;
                }
                catch
                {
                    return file;
                }
            }
            private string Encontrar32()
            {
                string programFile = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string file = null;
                try
                {
                    string[] drivers = Directory.GetFiles(programFile + "\\Microsoft Office\\Office12\\", "Wordconv.exe", SearchOption.TopDirectoryOnly);
                    if (drivers.Length == 0)
                        file = "Falta instalar el parche";
                    else
                        if (drivers.Length >= 1)
                            file = drivers[0];
                    return file;
                }
                catch
                {
                    return file;
                }
            }
        }
        
    }
}
