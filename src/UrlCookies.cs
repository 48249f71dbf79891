/*
 * Lists, checks and deletes cookie entries in the WinINet URL cache. GetAll walks every entry
 * matching "Cookie:" and returns the source URL names. Exist repeats that whole walk and compares
 * names ignoring case, and Delete logs a name, then removes that entry.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Windows;

namespace SamlAuthWB
{
    static class UrlCookies
    {
        const int ERROR_INSUFFICIENT_BUFFER = 122;
        public static string[] GetAll()
        {
            List<string> list = new List<string>();
            uint size = 0;

            // This first call passes no buffer, so size receives only what is needed for the first
            // entry.
            Windows.Api.FindFirstUrlCacheEntryW("Cookie:", IntPtr.Zero, ref size);

            // The size probe leaves in size the byte count the first entry needs, because each
            // entry is a structure followed by its strings.
            IntPtr lpCacheEntryInfoBuffer = Marshal.AllocHGlobal((int)size);

            IntPtr enumHandle = Windows.Api.FindFirstUrlCacheEntryW("Cookie:", lpCacheEntryInfoBuffer, ref size);
            // A zero handle means the enumeration did not start, so the result is an empty array.
            if (enumHandle == IntPtr.Zero)
            {
                Marshal.FreeHGlobal(lpCacheEntryInfoBuffer);
                return list.ToArray();
            }
            else
            {
                do
                {
                    Windows.Api.INTERNET_CACHE_ENTRY_INFOW cacheEntryInfo = (Windows.Api.INTERNET_CACHE_ENTRY_INFOW)Marshal.PtrToStructure(lpCacheEntryInfoBuffer, typeof(Windows.Api.INTERNET_CACHE_ENTRY_INFOW));
                    // lpszSourceUrlName points into the buffer, so the name is copied to a string
                    // before the buffer is reallocated.
                    string cookieUrl = Marshal.PtrToStringUni(cacheEntryInfo.lpszSourceUrlName);
                    list.Add(cookieUrl);
                    size = 0;
                    // Each pass asks for the next entry's size without a buffer, grows the buffer
                    // to fit, and then fetches the entry in the loop condition, which ends the
                    // loop when it returns false.
                    Windows.Api.FindNextUrlCacheEntryW(enumHandle, IntPtr.Zero, ref size);
                    lpCacheEntryInfoBuffer = Marshal.ReAllocHGlobal(lpCacheEntryInfoBuffer, (IntPtr)size);
                } while (Windows.Api.FindNextUrlCacheEntryW(enumHandle, lpCacheEntryInfoBuffer, ref size));
                Windows.Api.FindCloseUrlCache(enumHandle);
                Marshal.FreeHGlobal(lpCacheEntryInfoBuffer);
            }
            return list.ToArray();
        }

        public static bool Exist(string name)
        {
            foreach (String url in GetAll())
            {
                if (url.ToLower() == name.ToLower())
                    return true;
            }
            return false;
        }

        public static bool Delete(string name)
        {
            Log.Write("delete {0}", name);
            return Api.DeleteUrlCacheEntry(name);
        }
    }

}
