using System;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace ZenreNex.Utils
{
   /// <summary>
   /// Checks and splits "host", "host:port" and "[IPv6]:port" text. The NoConnect methods check
   /// format only; IsValidConnect also resolves the name through DNS.
   /// </summary>
   public class HostNameValidater
   {

      private string mHostname = "";
      // Default constructor
      public HostNameValidater()
      {
      }
      // Constructor
      public HostNameValidater(string dns)
      {
         mHostname = dns;
      }

      // Default method to test both relsovled names and domain format names
      public bool IsValidConnect()
      {
         bool isValid = false;
         string hostname = "";
         // Used when the text carries no port.
         string port = "80";

         ParseConnInfo(mHostname, ref hostname, ref port);

         try {
            // The DNS lookup can block. Any lookup error or bad port yields false.
            isValid = IsValidNameConnect(hostname) && PortValid(port);
         } catch(Exception) {
            isValid = false;
         }

         return isValid;
      }

      /*
       * Getting the IP addresses of the localhost machine  
       */
      public IPAddress[] GetHostIPAddresses()
      {
         IPHostEntry hostIPs = null;
         // First, try to resolve the local host/machine
         try {
            hostIPs = Dns.GetHostEntry(Dns.GetHostName()); 
         }
         catch (ArgumentOutOfRangeException e){
            // the IPv6 family is not enabled
            Log.Trace(Properties.Resources.ErrorRetrievingVUMIP + e.Message);
            // Callers must handle null, which is returned on any lookup failure.
            return null;
         }
         catch (SocketException e){
            // thrown from DNS calls
            Log.Trace(Properties.Resources.ErrorRetrievingVUMIP + e.Message);
            return null;
         }
         catch (ArgumentException e){
            // Dns query has invalid name
            Log.Trace(Properties.Resources.ErrorRetrievingVUMIP + e.Message);
            return null;
         }

         return hostIPs.AddressList;
      }
      /*
       * Getting the IP type of a given IP address
       */
      public AddressFamily GetIPAddressType(string probableIP)
      {
         // Unknown means empty input or an unexpected error. Unspecified means text that is not an
         // IP address, or a family the OS does not support.
         AddressFamily IPType = AddressFamily.Unknown;
         if (String.IsNullOrEmpty(probableIP)) {
            Log.Trace("Invalid or null IP address.");
            return IPType;                   
         }

         try {
            IPAddress tempAddress = IPAddress.Parse(probableIP);

            if ((tempAddress.AddressFamily == AddressFamily.InterNetwork) && (Socket.OSSupportsIPv4)) {
               return AddressFamily.InterNetwork; //IPV4
            }
            else if ((tempAddress.AddressFamily == AddressFamily.InterNetworkV6) && (Socket.OSSupportsIPv6)) {
                  IPType = AddressFamily.InterNetworkV6; //IPV6
            }
            else {
                  IPType = AddressFamily.Unspecified;
            }
         }
         catch (ArgumentNullException) {
            return IPType;
         }
         catch (FormatException) {
            IPType = AddressFamily.Unspecified;
            return IPType;
         }
         catch (Exception) {                   
            return IPType;
         }

         return IPType;
      }
      /*
       * Retrieving the host DNS name
       */
      public string GetHostDnsName()
      {
         string hostName = "";
         // First, try to resolve the local host/machine
         try {
            IPHostEntry hostIPs = Dns.GetHostEntry(Dns.GetHostName());
            hostName = hostIPs.HostName;
         }
         catch (ArgumentOutOfRangeException e){
            // the IPv6 family is not enabled
            Log.Trace(Properties.Resources.ErrorRetrievingVUMIP + e.Message);
            return null;
         }
         catch (SocketException e){
            // thrown from DNS calls
            Log.Trace(Properties.Resources.ErrorRetrievingVUMIP + e.Message);
            return null;
         }
         catch (ArgumentException e){
            // Dns query has invalid name
            Log.Trace(Properties.Resources.ErrorRetrievingVUMIP + e.Message);
            return null;
         }

         return hostName;
      }
      /*
       * Retrieving the host IP address both in IPV4 & IPV6 format
       * If the machine is not associated with an IP, the host DNS name is returned
       */
      public string GetHostIPAddress(string ipType)
      {
         IPAddress[] hostIPs = GetHostIPAddresses();
         string hostIP = "";
         if (hostIPs == null) {
            Log.Trace(Properties.Resources.ErrorRetrievingVUMIP);
            return hostIP;
         }
         bool ipFound = false;

         // ipType is the enum name as text, e.g. "InterNetwork" or "InterNetworkV6". The first
         // address of that family is used; a second one switches to the DNS name.
         foreach (IPAddress ipAddress in hostIPs) {
            // Compare the IP type with the passed IP type
            if (ipAddress.AddressFamily.ToString() == ipType) {
               // Found the requiered IP; check for duplication
               if (ipFound == false) {
                  hostIP = ipAddress.ToString();
                  ipFound = true;
               }
               else {
                  hostIP = GetHostDnsName();     // Use HostName if duplication is found
                  break;
               }
            }
            
            if(ipFound == false || ipType == AddressFamily.Unspecified.ToString() || ipType == AddressFamily.Unknown.ToString()) {
               // the host machine is not connected to an IP address
               // Get the DNS name of the host
               hostIP = GetHostDnsName();
            }
         }
         return hostIP;
      }

      // Test whether the hostname is in the right format without connection
      public bool IsValidDomainNameNoConnect()
      {
         return IsSimpleName(mHostname) || IsDNSName(mHostname);
      }

      private bool IsSimpleNameNoConnect(string name)
      {
         return IsSimpleName(name);
      }

      public bool IsValidNoConnect()
      {
         bool isValid = false;

         try {
            // "vc01:443" splits into two parts and both are checked. An IPv6 address has more
            // colons, so it is first tried whole, e.g. "fe80::1". If that fails, the text after
            // the last colon is taken as the port.
            string [] hostandport = mHostname.Split(':');
            if (2 == hostandport.Length) {
               isValid = IPValid(hostandport[0]) && PortValid(hostandport[1]);
            } else {
               isValid = IPValid(mHostname);
               if (false == isValid) {
                  int index = mHostname.LastIndexOf(':');
                  if (-1 != index) {
                     string ip = mHostname.Substring(0, index);
                     isValid = IPValid(ip) && PortValid(hostandport[hostandport.Length - 1]);
                  }
               }
            }
         } catch (Exception) {
            // Any exception counts as invalid, including an overflowing port number from
            // PortValid.
            isValid = false;
         }

         return isValid;
      }

      private bool IsValidNameConnect(string name)
      {
         IPHostEntry hostEntry = null;

         try {
            hostEntry = Dns.GetHostEntry(name);
            Log.Trace(hostEntry.HostName);
         } catch (Exception) {
            return false;
         }
         return true;
      }

      private bool IPValid(string name)
      {
         return IsIPAddress(name) || IsSimpleName(name) || IsDNSName(name);
      }

      private bool IsDNSName(string name)
      {
         return Regex.IsMatch(name, "^([a-zA-Z0-9](([-a-zA-Z0-9])*)\\.)+([a-zA-Z])([a-zA-Z])+$");
      }

      private bool IsSimpleName(string name)
      {
         // At least three characters, starting and ending with a letter or digit, with letters,
         // digits, underscore or hyphen between. "vc01" matches; "vc" does not.
         return Regex.IsMatch(name, "^[a-zA-Z0-9]([\\w-]+)[a-zA-Z0-9]$");
      }

      private bool IsIPAddress(string ipAddress)
      {
         try {
            Log.Trace("\r\nSupportsIPv4: " + Socket.OSSupportsIPv4);
            Log.Trace("SupportsIPv6: " + Socket.OSSupportsIPv6);
            
            IPAddress address = IPAddress.Parse(ipAddress);
         }
         catch (ArgumentNullException) {
            return false;
         }
         catch (FormatException) {
            return false;
         }
         catch (Exception ) {
            return false;                   
         }
         
         return true;
      }

      private bool PortValid(string portStr)
      {
         try {
            // Convert.ToInt32 returns 0 for null and throws OverflowException for numbers beyond
            // int, which propagates to the caller. IPEndPoint rejects ports outside 0..65535.
            int port = Convert.ToInt32(portStr);
            IPEndPoint ep = new IPEndPoint(0, port);
         } catch (FormatException) {
            return false;
         } catch (ArgumentOutOfRangeException) {
            return false;
         }
         return true;
      }

      public static void ParseConnInfo(string addr, ref string host, ref int port)
      {
         string p = "";
         ParseConnInfo(addr, ref host, ref p);
         // The port is left unchanged when the text has none, so the caller's default stays. A
         // non-numeric port throws from Convert.ToInt32.
         if (p != "") {
            port = Convert.ToInt32(p);
         }
      }

      private static void ParseConnInfo(string addr, ref string host, ref string port)
      {
         /* 
          * Test if the given string contains componets in this format:  
          *    hostname/IPv4address:port
          *    [IPv6address]:port
         */
         addr = addr.Trim();
         int startIndex = addr.IndexOf('[');
         int endIndex = addr.IndexOf(']');
         // The bracketed form applies only when '[' comes first. "[fe80::1]:443" gives host
         // "fe80::1" and port "443"; a colon at the very end leaves the port unchanged.
         if (startIndex == 0 && endIndex > 0) {
            host = addr.Substring(1, endIndex - 1);
                     
            // Also, find the port to pass it as it is grammartically correct for the test
            int indexForColon = addr.IndexOf(':', endIndex);
            if (indexForColon > 0 && indexForColon < (addr.Length - 1)) {
               port = addr.Substring(indexForColon + 1);
            }
         } else { //  take care of hostname:port and IPv4:port
            // "vc01:443" gives "vc01" and "443". With more than one colon, only the first part
            // becomes the host and the port is unchanged.
            string[] tmp = addr.Split(':');
            host = tmp[0];
            if (2 == tmp.Length) {
               port = tmp[1];
            }
         }
      }

      /* Enclose the IPv6 address and return. If the address is IPv4 or host name, just return */
      public static string EncloseIpAddress(string ip)
      {
         // Throws on null. "fe80::1" becomes "[fe80::1]"; IPv4 addresses and names come back only
         // trimmed.
         ip = ip.Trim();
         IPAddress address;
         if (IPAddress.TryParse(ip, out address) 
             && AddressFamily.InterNetworkV6 == address.AddressFamily) {
            return "[" + ip + "]";
         }
         return ip;
      }

   }   // end class HostNameValidater
}   // end namespace
