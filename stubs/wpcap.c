/*
 * Stand-in for WinPcap's wpcap.dll on Linux, built as libwpcap.so (the name under which Mono finds
 * [DllImport("wpcap.dll")]). It holds only what Debian's libpcap lacks and hands the capture work on to
 * libpcap; pcap_compile, pcap_setfilter, pcap_geterr and pcap_freealldevs are libpcap's own.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <pcap/pcap.h>

/* The packet header as WinPCap.cs reads it: four 32-bit fields. */
struct pkthdr32 {
	uint32_t tv_sec, tv_usec, caplen, len;
};

/* "rpcap://" names this machine's adapters. */
int pcap_findalldevs_ex(const char *source, struct pcap_rmtauth *auth, pcap_if_t **alldevs, char *errbuf)
{
	return pcap_findalldevs(alldevs, errbuf);
}

/* A read timeout of -1 makes a read return at once when nothing is there, as WinPcap does. */
pcap_t *pcap_open(const char *source, int snaplen, int flags, int read_timeout, struct pcap_rmtauth *auth, char *errbuf)
{
	pcap_t *p;
	int rc;

	if (strncmp(source, "rpcap://", 8) == 0)
		source += 8;
	p = pcap_create(source, errbuf);
	if (p == NULL)
		return NULL;
	pcap_set_snaplen(p, snaplen);
	pcap_set_promisc(p, flags & PCAP_OPENFLAG_PROMISCUOUS);
	if (read_timeout < 0)
		pcap_set_immediate_mode(p, 1);
	else
		pcap_set_timeout(p, read_timeout);
	rc = pcap_activate(p);
	if (rc < 0 || (read_timeout < 0 && pcap_setnonblock(p, 1, errbuf) < 0)) {
		if (rc < 0)
			snprintf(errbuf, PCAP_ERRBUF_SIZE, "%s: %s", pcap_statustostr(rc), pcap_geterr(p));
		pcap_close(p);
		return NULL;
	}
	return p;
}

int pcap_next_ex(pcap_t *p, struct pcap_pkthdr **header, const u_char **data)
{
	static __thread struct pkthdr32 h;
	static int (*next_ex)(pcap_t *, struct pcap_pkthdr **, const u_char **);
	struct pcap_pkthdr *hdr;
	int rc;

	if (next_ex == NULL)
		next_ex = (int (*)(pcap_t *, struct pcap_pkthdr **, const u_char **))dlsym(RTLD_NEXT, "pcap_next_ex");
	rc = next_ex(p, &hdr, data);
	if (rc == 1) {
		h.tv_sec = (uint32_t)hdr->ts.tv_sec;
		h.tv_usec = (uint32_t)hdr->ts.tv_usec;
		h.caplen = hdr->caplen;
		h.len = hdr->len;
		*header = (struct pcap_pkthdr *)&h;
	}
	return rc;
}
