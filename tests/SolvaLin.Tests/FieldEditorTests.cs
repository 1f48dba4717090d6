/*
 * Drives each screen a form opens for one field on a simulated phone. Each test starts the screen
 * with the extras a form would pass, then feeds taps, typing, touches or key presses through
 * Phone.Do. It checks the latest "Result of" line the device printed and the files written under
 * the phone's DaldaRix folder. Several tests start screens one after another, so Result reads only
 * the most recent finished screen.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace SolvaLin.Tests
{
    /// <summary>The screens a form opens for one field, started as DataEntryController starts them.</summary>
    public class FieldEditorTests
    {
        /// <summary>
        /// LastOrDefault gives null when no screen has finished yet, so an Assert.Equal against it
        /// fails by showing null instead of throwing.
        /// </summary>
        static string Result(Phone phone) => phone.Device.Printed.LastOrDefault(l => l.StartsWith("Result of "));

        [Fact]
        public void EditTextFieldRefusesValuesOutsideItsRulesAndReturnsTheEditedValue()
        {
            using var phone = new Phone("COMPANY=Acme", "USERNAME=bob");
            phone.Start();
            // "12" is above Max 10, so the first OK is refused by the range rule. Each refusal is
            // a dialog that "press Okay" dismisses before the next value is typed.
            phone.Do("start EditTextField MyData=\"12\" cellName=Height IsNeumeric=false Min=\"1\" Max=\"10\" FieldLength=\"3\"", "tap btnEditOk");
            Assert.Contains("The value must be between 1 and 10", phone.Screen);
            // 7.25 lies within 1..10 but has four characters against FieldLength 3, so this time
            // the length rule refuses it.
            phone.Do("press Okay", "type edtEditValue 7.25", "tap btnEditOk");
            Assert.Contains("The value must be at most 3 characters long", phone.Screen);
            // "abc" fits in three characters and gets past the length rule, and the screen then
            // asks for a number even with IsNeumeric=false on this Height cell.
            phone.Do("press Okay", "type edtEditValue abc", "tap btnEditOk");
            Assert.Contains("Please enter a number", phone.Screen);
            phone.Do("press Okay", "type edtEditValue 7.5", "tap btnEditOk");
            // 7.5 passes all three rules: it is within 1..10, has three characters and is a
            // number. It comes back as EditedData, with SelectedCell 0 and List=False.
            Assert.Equal("Result of EditTextField: Ok EditedData=7.5 SelectedCell=0 List=False", Result(phone));

            // A TEXT field takes any text within its length.
            phone.Do("start EditTextField MyData=\"\" cellName=Notes IsNeumeric=true Min=\"1\" Max=\"10\" Contains=\"-\"", "type edtEditValue A-12", "tap btnEditOk");
            // With these extras the typed A-12 comes back unchanged, with no range or number
            // refusal in between.
            Assert.Equal("Result of EditTextField: Ok EditedData=A-12 SelectedCell=0 List=False", Result(phone));
        }

        [Fact]
        public void FormListPropertyReturnsAnEntryOrSeveralAndFillsTheCommentBox()
        {
            using var phone = new Phone("COMPANY=Acme", "USERNAME=bob");
            phone.Start();
            // Tapping entry 1 picks "Ash/Beech". Because kmtComment=true, the pick is also written
            // to a comment-box cache file named after Fieldname.
            phone.Do("start FormListProperty ListDef=Oak,Ash/Beech,<Other> Fieldname=Species iListPosition=4 kmtComment=true", "tap lstEntries 1");
            Assert.Equal("Result of FormListProperty: Ok ListData=Ash/Beech iListPosition=4", Result(phone));
            // The cache file holds the pick with its slash written as BACKSLASH, followed by ", ".
            Assert.Equal("AshBACKSLASHBeech, ", File.ReadAllText(Path.Combine(phone.DaldaRix, "Cache", "kmtCommentBox-Species.TXT")));

            // The <Other> entry comes back as its literal text, and no editor opens in between.
            // FormTests shows the path where the typed value replaces it.
            phone.Do("start FormListProperty ListDef=Oak,Ash,<Other> Fieldname=Species iListPosition=4", "tap lstEntries 2");
            Assert.Equal("Result of FormListProperty: Ok ListData=<Other> iListPosition=4", Result(phone));

            // CellData=Elm starts with Elm ticked. Tapping entry 0 adds Oak, and btnListOk returns
            // both in list order, "Oak, Elm", in ListData and in EditedData.
            phone.Do("start FormListProperty ListDef=Oak,Ash,Elm Fieldname=Species iListPosition=4 MutliSelect=true CellData=Elm", "tap lstEntries 0", "tap btnListOk");
            Assert.Equal("Result of FormListProperty: Ok ListData=Oak, Elm iListPosition=4 List=True EditedData=Oak, Elm", Result(phone));
        }

        [Fact]
        public void DateAndTimeAreReturnedInTheFormsFormat()
        {
            using var phone = new Phone("COMPANY=Acme", "USERNAME=bob");
            phone.Start();
            // The date is typed year-month-day and returned day/month/year: 2026-03-05 comes back
            // as 05/03/2026.
            phone.Do("start DatePicker title=Surveyed", "type dialog 2026-03-05", "press OK");
            Assert.Equal("Result of DatePicker: Ok EditedData=05/03/2026", Result(phone));
            // The time is typed and returned as hours and minutes, 14:07.
            phone.Do("start TimePicker title=Time", "type timePicker 14:07", "tap btnTimeOk");
            Assert.Equal("Result of TimePicker: Ok EditedData=14:07", Result(phone));
        }

        [Fact]
        public void ASketchIsDrawnAndSavedWithTheJobsPhotos()
        {
            using var phone = new Phone("COMPANY=Acme", "USERNAME=bob");
            phone.Start();
            // One stroke runs from (100,100) to (300,100). The file name joins CurrentForm, GUID
            // and Fieldname with hyphens.
            phone.Do("start SignatureActivity CurrentForm=Tree GUID=AB-1-CD Fieldname=Sketch title=Sketch",
                "touch imgSketch DOWN 100 100", "touch imgSketch MOVE 300 100", "touch imgSketch UP 300 100", "tap btnSketchSave");
            Assert.Equal("Result of SignatureActivity: Ok Signature=Tree-AB-1-CD-Sketch.jpg", Result(phone));
            var sketch = Android.Graphics.BitmapFactory.DecodeFile(Path.Combine(phone.DaldaRix, "MobileData", "Tree-AB-1-CD-Sketch.jpg"));
            // (200,100) lies on the stroke and must be dark, while (200,300) lies off it and must
            // stay light.
            Assert.True(sketch.GetPixel(200, 100).R < 100);
            Assert.True(sketch.GetPixel(200, 300).R > 200);
        }

        [Fact]
        public void APhotoIsTakenIntoTheCurrentJob()
        {
            using var phone = new Phone("COMPANY=Acme", "USERNAME=bob");
            phone.Start();
            // CameraField saves into the folder of the job named by CurrentJob in Job.preferences,
            // so that entry is set before the screen starts.
            Android.App.Application.Context.GetSharedPreferences("Job.preferences", 0).Edit().PutString("CurrentJob", "J1").Commit();
            // The photo is taken with no taps. It is named JPEGName, a hyphen, PhotoNum and
            // ".jpg".
            phone.Do("start CameraField JPEGName=J1-AB-1-CD PhotoNum=2 SpikePhoto=false");
            Assert.Equal("Result of CameraField: Ok URL=J1-AB-1-CD-2.jpg", Result(phone));
            Assert.Equal(640, Android.Graphics.BitmapFactory.DecodeFile(Path.Combine(phone.DaldaRix, "MobileData", "J1", "J1-AB-1-CD-2.jpg")).Width);
        }

        [Fact]
        public void AFormIsPickedFromTheFormsFolderOrLoadedAtOnce()
        {
            using var phone = new Phone("COMPANY=Acme", "USERNAME=bob");
            // The form list comes from the .JSN files in the Forms folder; empty files are enough
            // to be listed.
            Directory.CreateDirectory(Path.Combine(phone.DaldaRix, "Forms"));
            File.WriteAllText(Path.Combine(phone.DaldaRix, "Forms", "Wall.JSN"), "");
            File.WriteAllText(Path.Combine(phone.DaldaRix, "Forms", "Tree.JSN"), "");
            phone.Start();
            // Wall is written first, yet the list shows Tree before Wall.
            Assert.Contains("lstForms ListView [Tree | Wall]", phone.Do("start FormSelectionController"));
            phone.Do("tap lstForms 1");
            Assert.Equal("Result of FormSelectionController: Ok FormName=Wall", Result(phone));
            // With AutoLoadForm the screen returns FormName at once without showing the list, even
            // though no RD8K file exists.
            phone.Do("start FormSelectionController AutoLoadForm=true FormName=RD8K");
            Assert.Equal("Result of FormSelectionController: Ok FormName=RD8K", Result(phone));
        }
    

        [Fact]
        public void EditImageDrawsOnAPhotoAndKeepsTheOriginal()
        {
            using var phone = new Phone("COMPANY=Acme", "USERNAME=bob");
            phone.Start();
            string photo = Path.Combine(phone.DaldaRix, "MobileData", "J1", "P1.jpg");
            string shot = Path.Combine(phone.Storage, "pen.png");
            // CameraField with JPEGName J1/P1.jpg puts a photo in place for EditImage to open. The
            // stroke has no UP, and "shot" saves the view as it looks now, so the stroke must show
            // while the finger is still down.
            phone.Do("start CameraField JPEGName=J1/P1.jpg", "start EditImage 'Image=" + photo + "'",
                "touch EditImageView DOWN 100 100", "touch EditImageView MOVE 400 400", "shot EditImageView '" + shot + "'");
            // (250,250) lies on the diagonal from (100,100) to (400,400), and the pen draws it
            // red.
            var pen = Android.Graphics.BitmapFactory.DecodeFile(shot).GetPixel(250, 250);
            Assert.True(pen.R > 200 && pen.G < 50, pen.ToString());

            // The highlight covers (500,500) to (800,900). The time stamp is chosen, and accept
            // writes the edited photo back over P1.jpg.
            phone.Do("tap tool", "choose Highlight", "touch EditImageView DOWN 500 500", "touch EditImageView MOVE 800 900", "touch EditImageView UP 800 900",
                "tap tool", "choose Time Stamp", "tap accept");
            // The third word of the result line is the screen name, followed by a colon.
            Assert.Equal("EditImage", Result(phone).Split(' ')[2].TrimEnd(':'));
            var edited = Android.Graphics.BitmapFactory.DecodeFile(photo);
            // (650,700) lies inside the highlight and (650,300) outside it. The outside pixel must
            // be at least 60 lower in blue.
            Assert.True(edited.GetPixel(650, 700).B > edited.GetPixel(650, 300).B + 60, "outside the highlight is dimmed");
            Assert.True(edited.GetPixel(5, 1900).G < 40, "the stamp's band");
            // The untouched photo is kept beside the edit as Original-P1.jpg, still 640 wide as
            // the camera took it.
            Assert.Equal(640, Android.Graphics.BitmapFactory.DecodeFile(Path.Combine(phone.DaldaRix, "MobileData", "J1", "Original-P1.jpg")).Width);
        }

        [Fact]
        public void EditImageKeepsThePenStrokesWhenTheUserComesBackToIt()
        {
            using var phone = new Phone("COMPANY=Acme", "USERNAME=bob");
            phone.Start();
            string photo = Path.Combine(phone.DaldaRix, "MobileData", "J1", "P1.jpg");
            // The screen gets the window focus back, as after its tool menu or another screen closes.
            phone.Do("start CameraField JPEGName=J1/P1.jpg", "start EditImage 'Image=" + photo + "'",
                "touch EditImageView DOWN 100 100", "touch EditImageView MOVE 400 400", "touch EditImageView UP 400 400",
                "start CameraField JPEGName=J1/P2.jpg", "tap accept");
            // When EditImage comes back in front, the strokes drawn before the other screen opened
            // are still drawn in the saved photo.
            Assert.StartsWith("Result of EditImage: Ok", Result(phone));
            var pen = Android.Graphics.BitmapFactory.DecodeFile(photo).GetPixel(250, 250);
            Assert.True(pen.R > 200 && pen.G < 50, pen.ToString());
        }

        [Fact]
        public void EditImageKeepsTheFirstOriginalOfAPhotoEditedAgainAndTheNewOneOfAPhotoTakenAgain()
        {
            using var phone = new Phone("COMPANY=Acme", "USERNAME=bob");
            phone.Start();
            string photo = Path.Combine(phone.DaldaRix, "MobileData", "J1", "P1.jpg");
            string original = Path.Combine(phone.DaldaRix, "MobileData", "J1", "Original-P1.jpg");
            Directory.CreateDirectory(Path.GetDirectoryName(photo));
            using (var f = File.Create(photo))
                Android.Graphics.Bitmap.CreateBitmap(320, 240, Android.Graphics.Bitmap.Config.Argb8888).Compress(Android.Graphics.Bitmap.CompressFormat.Jpeg, 90, f);
            string edit = "start EditImage 'Image=" + photo + "'";
            // Two edits in a row must leave the first original in place, not replace it with the
            // once-edited photo.
            phone.Do(edit, "tap accept", edit, "tap accept");
            Assert.Equal(320, Android.Graphics.BitmapFactory.DecodeFile(original).Width);
            // Retaking the photo replaces P1.jpg, and the next edit then keeps the new 640-wide
            // photo as the original.
            phone.Do("start CameraField JPEGName=J1/P1.jpg", edit, "tap accept");
            Assert.Equal(640, Android.Graphics.BitmapFactory.DecodeFile(original).Width);
        }

        [Fact]
        public void EditImageThatCannotSaveSaysSoAndReturnsCanceled()
        {
            using var phone = new Phone("COMPANY=Acme", "USERNAME=bob");
            phone.Start();
            // Gone.jpg is never written, so EditImage has no photo to save over.
            string gone = Path.Combine(phone.DaldaRix, "MobileData", "J1", "Gone.jpg");
            Directory.CreateDirectory(Path.GetDirectoryName(gone));
            phone.Do("start EditImage 'Image=" + gone + "'", "tap accept");
            Assert.StartsWith("Result of EditImage: Canceled", Result(phone));
            Assert.Contains("Toast: The edited image could not be saved", phone.Device.Printed);
            // A failed save writes no file at that path.
            Assert.False(File.Exists(gone));
        }
    }
}
