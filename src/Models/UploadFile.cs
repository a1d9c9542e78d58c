/*
 * Pairs a file name with its bytes. SignManager.UploadFilesToSign sends the bytes as the multipart
 * document and uses the name as its file name and in the returned id list.
 */
namespace minimalist_oauth_rp.Models
{
    public class UploadFile
    {
        private string fileName;
        private byte[] fileToSign;


        public UploadFile(string fileName, byte[] fileToSign)
        {
            FileName = fileName;
            FileToSign = fileToSign;

        }

        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }
        public byte[] FileToSign
        {
            get { return fileToSign; }
            set { fileToSign = value; }
        }
    }

}
