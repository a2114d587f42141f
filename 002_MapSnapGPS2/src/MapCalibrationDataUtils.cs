using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Resources;
using System.Windows.Shapes;
using Microsoft.Phone.Controls;
using MapSnapGPS2.Localisation;

namespace MapSnapGPS2
{
    /// <summary>
    /// Reads and writes the .mcf calibration files in isolated storage. Each file holds five
    /// doubles for the scale (two points and a distance), followed by zero or more points of two
    /// floats and two doubles each, so one point takes 24 bytes.
    /// </summary>
    static class MapCalibrationDataUtils
    {
        // Tries to load the existing calibration file for the image.
        // If not found, returns false. otherwise, sets the arguments to the data read from the file.
        public static bool GetCalibrationDataForMap(string filename, string hash, int width, int height,
                                                    out List<PixelLocation> locations, out PixelScale scale)
        {
            // Load calibration data
            string foundFilename;
            // GetCalibrationFile may rename a file found by hash, so the name it gives back is the
            // one to open.
            if (!GetCalibrationFile(filename, hash, width, height, out foundFilename))
            {
                locations = null;
                scale = null;

                return false;
            }

            try
            {
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                using (var stream = new IsolatedStorageFileStream(foundFilename, FileMode.Open, FileAccess.Read, store))
                using (var binaryReader = new BinaryReader(stream))
                {
                    // The reads must stay in the same order as the writes in
                    // SaveCalibrationDataForMap: point1 X, point1 Y, point2 X, point2 Y, then the
                    // distance in metres.
                    scale = new PixelScale(binaryReader.ReadDouble(), binaryReader.ReadDouble(),
                                            binaryReader.ReadDouble(), binaryReader.ReadDouble(), binaryReader.ReadDouble());
                    // A distance of zero is how "no scale" is stored, because
                    // SaveCalibrationDataForMap writes five zeros when the scale is null.
                    if (scale.distanceMetres == 0)
                    {
                        scale = null;
                    }

                    locations = new List<PixelLocation>();
                    // Points are read until the end of the stream. A file cut short in the middle
                    // of a point makes a read throw, and the catch below then drops the whole
                    // result.
                    while (stream.Position != stream.Length)
                    {
                        locations.Add(new PixelLocation(binaryReader.ReadSingle(), binaryReader.ReadSingle(),
                                                        binaryReader.ReadDouble(), binaryReader.ReadDouble()));
                    }
                }
            }
            catch
            {
                // There was an IO error loading the file. Do not bother to retry.

                locations = null;
                scale = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Always sets expectedFilename to the canonical name, even when it returns false, so the
        /// caller can save to that name. For example, "map.jpg" with hash "ab12" at 1024x768 gives
        /// "map_ab12_1024x768.mcf".
        /// </summary>
        private static bool GetCalibrationFile(string filename, string hash, int width, int height, out string expectedFilename)
        {
            // The constrution of MapCalibrationFilename is that it has the base name of the map, then underbar,
            // then the hash, then underbar, then the width of the image (used for scaling), then the letter 'x',
            // then the height, then '.mcf'.

            string baseName = System.IO.Path.GetFileNameWithoutExtension(filename);
            // InvariantCulture keeps the width and height digits the same on every device, so the
            // name still matches after the phone's culture setting changes.
            expectedFilename = string.Format(CultureInfo.InvariantCulture, "{0}_{1}_{2}x{3}.mcf", baseName, hash, width, height);

            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (store.FileExists(expectedFilename))
                {
                    return true;
                }
            }

            // If that file was not found, try to find a file with the hash in it. We may have moved
            // the map somewhere else.
            string[] filenames = GetFilenamesByHash(hash);
            // If several files contain the hash, only the first one is used.
            if (filenames.Length > 0)
            {
                // The result is true even when the rename fails. The load then opens
                // expectedFilename, and if that file is missing, its catch returns false.
                try
                {
                    // Fix the filename so that it matches the new calibration file.
                    RenameFile(filenames[0], expectedFilename);
                }
                catch (Exception) { }

                // This is also the case when RenameFile swallowed an error, because RenameFile
                // never throws.
                return true;
            }

            // We couldn't find it. 
            return false;
        }

        /// <summary>
        /// Gets the filenames of the calibration files that contain the specified hash.
        /// </summary>
        private static string[] GetFilenamesByHash(string hash)
        {
            // This is a plain substring match on the whole filename, so a hash that also appears
            // inside a map's base name would match that file too.
            using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Filter the results: the file must contain the hash.
                return (
                    from filename in isoStore.GetFileNames()
                    where filename.IndexOf(hash) != -1
                    select filename
                    ).ToArray();
            }
        }

        /// <summary>
        /// Copies the contents of the specified calibration file into the new filename.
        /// </summary>
        private static void RenameFile(string oldFileName, string newFileName)
        {
            // Isolated storage here is handled by copying to the new name and then deleting the
            // old file. Any failure is swallowed, so the old file can remain next to a partial new
            // one.
            try
            {
                using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    using (IsolatedStorageFileStream newFileStream = isoStore.OpenFile(newFileName, FileMode.Create))
                    {
                        using (IsolatedStorageFileStream oldFileStream = isoStore.OpenFile(oldFileName, FileMode.Open))
                        {
                            // Read all the bytes from the old stream, and write them to the new one.
                            var bytes = new byte[oldFileStream.Length];
                            // The return value of Read is not checked, and the whole file is
                            // assumed to arrive in one call.
                            oldFileStream.Read(bytes, 0, bytes.Length);
                            newFileStream.Write(bytes, 0, bytes.Length);
                        }
                    }
                    // The delete runs only after both streams are closed.
                    isoStore.DeleteFile(oldFileName);
                }
            }
            catch
            {
                // Rename not supported.
            }
        }

        public static bool SaveCalibrationDataForMap(string filename, string hash, int width, int height,
                                                     List<PixelLocation> locations, PixelScale scale)
        {
            string foundFilename;
            // The result is ignored because foundFilename is always set. Calling this also moves
            // an older file that matches by hash to the current name before it is overwritten.
            GetCalibrationFile(filename, hash, width, height, out foundFilename);

            // Special case for trial mode. We save only the *last* calibration file, so entering a new map,
            // trying it for 2 minutes, and entering the registration key, will work.
            if (StaticUtils.TrialMode)
            {
                // This also deletes the file that was just found or renamed, and the create below
                // then writes it again.
                DeleteAllCalibrationFiles();
            }

            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var stream = new IsolatedStorageFileStream(foundFilename, FileMode.Create, FileAccess.ReadWrite, store))
            {
                BinaryReader binaryReader = null;
                BinaryWriter binaryWriter = null;

                try
                {
                    binaryWriter = new BinaryWriter(stream);
                    // A null scale is written as five zeros, which the loader reads back as null.
                    if (scale == null)
                    {
                        binaryWriter.Write((double)0);
                        binaryWriter.Write((double)0);
                        binaryWriter.Write((double)0);
                        binaryWriter.Write((double)0);
                        binaryWriter.Write((double)0);
                    }
                    else
                    {
                        binaryWriter.Write(scale.point1.X);
                        binaryWriter.Write(scale.point1.Y);
                        binaryWriter.Write(scale.point2.X);
                        binaryWriter.Write(scale.point2.Y);
                        binaryWriter.Write(scale.distanceMetres);
                    }

                    // locations must not be null, or the foreach throws after the scale has
                    // already been written.
                    foreach (var location in locations)
                    {
                        binaryWriter.Write(location.xPixels);
                        binaryWriter.Write(location.yPixels);
                        // Latitude and longitude are written as doubles to match the ReadDouble
                        // calls in the loader.
                        binaryWriter.Write((double)location.latitude);
                        binaryWriter.Write((double)location.longitude);
                    }
                }
                finally
                {
                    // The reader is never assigned, so only the writer gets closed here.
                    if (binaryReader != null) binaryReader.Close();
                    if (binaryWriter != null) binaryWriter.Close();
                }
            }
            return true;
        }

        private static void DeleteAllCalibrationFiles()
        {
            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                try
                {
                    // Only files ending in .mcf are deleted. One failed delete stops the rest
                    // without any error being reported.
                    var files = storage.GetFileNames("*.mcf").ToList();
                    files.ForEach(x => storage.DeleteFile(x));
                }
                catch { }
            }
        }
    }
}
