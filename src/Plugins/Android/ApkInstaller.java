package com.enterprise.update;

import android.app.Activity;
import android.content.ContentProvider;
import android.content.ContentValues;
import android.content.Intent;
import android.database.Cursor;
import android.net.Uri;
import android.os.Build;
import android.os.ParcelFileDescriptor;
import android.provider.Settings;
import java.io.File;
import java.io.FileNotFoundException;

/**
 * The installer plugin that src/Update/AndroidUpdater.cs calls. The static methods are
 * its three calls; the class itself is also the content provider that hands the downloaded
 * apk to the package installer, because a file:// URI is refused on Android 7 and later.
 * Unity compiles a .java file in Plugins/Android into the player; the provider and the
 * permission are declared in ApkInstaller.androidlib/AndroidManifest.xml.
 */
public class ApkInstaller extends ContentProvider {
    private static final String APK = "application/vnd.android.package-archive";

    // The one file served, set by install(). The provider runs in the game's own process.
    private static volatile File apk;

    /** True when this app may open the package installer. */
    public static boolean canInstall(Activity activity) {
        if (Build.VERSION.SDK_INT < 26) return true;
        return activity.getPackageManager().canRequestPackageInstalls();
    }

    /** Opens the "install unknown apps" page for this app. */
    public static void openInstallSettings(Activity activity) {
        // AndroidUpdater does not catch here, so nothing is thrown back.
        try {
            Intent i = new Intent(Settings.ACTION_MANAGE_UNKNOWN_APP_SOURCES,
                    Uri.parse("package:" + activity.getPackageName()));
            activity.startActivity(i);
        } catch (Exception e) { }
    }

    /** Opens the package installer on the file; null when it opened, else the error text. */
    public static String install(Activity activity, String path) {
        try {
            File f = new File(path);
            if (!f.isFile()) return "The downloaded file is missing.";
            apk = f;
            Uri uri = new Uri.Builder().scheme("content")
                    .authority(activity.getPackageName() + ".apkinstaller")
                    .appendPath(f.getName()).build();
            Intent i = new Intent(Intent.ACTION_VIEW);
            i.setDataAndType(uri, APK);
            i.addFlags(Intent.FLAG_GRANT_READ_URI_PERMISSION | Intent.FLAG_ACTIVITY_NEW_TASK);
            activity.startActivity(i);
            return null;
        } catch (Exception e) {
            return "The installer could not be opened: " + e.getMessage();
        }
    }

    @Override
    public ParcelFileDescriptor openFile(Uri uri, String mode) throws FileNotFoundException {
        File f = apk;
        if (f == null || !"r".equals(mode) || !f.getName().equals(uri.getLastPathSegment()))
            throw new FileNotFoundException(uri.toString());
        return ParcelFileDescriptor.open(f, ParcelFileDescriptor.MODE_READ_ONLY);
    }

    @Override public String getType(Uri uri) { return APK; }
    @Override public boolean onCreate() { return true; }
    @Override public Cursor query(Uri uri, String[] projection, String selection, String[] args, String sort) { return null; }
    @Override public Uri insert(Uri uri, ContentValues values) { return null; }
    @Override public int delete(Uri uri, String selection, String[] args) { return 0; }
    @Override public int update(Uri uri, ContentValues values, String selection, String[] args) { return 0; }
}
