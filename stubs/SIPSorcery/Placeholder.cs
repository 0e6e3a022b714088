namespace SIPSorcery.Net { }
